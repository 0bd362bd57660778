using System.Linq;
using System.Windows;

namespace Jaltatec.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            string username = txtUsername.Text;
            string password = txtPassword.Password;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                txtError.Text = "الرجاء إدخال البيانات كاملة";
                return;
            }

            using (var db = new Models.OperaPosDbContext())
            {
                // التأكد من وجود مستخدم أدمن افتراضي إذا لم يوجد أحد (للتجربة)
                if (!db.Users.Any())
                {
                    var admin = new Models.User
                    {
                        Username = "admin",
                        PasswordHash = "admin",
                        Role = "Manager",
                        FullName = "المدير العام",
                        IsActive = true
                    };
                    db.Users.Add(admin);
                    db.SaveChanges();

                    MessageBox.Show("تم إنشاء حساب مدير افتراضي:\nUser: admin\nPass: admin", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // البحث عن المستخدم
                var user = db.Users.FirstOrDefault(u => u.Username == username && u.PasswordHash == password && u.IsActive == true);

                if (user != null)
                {
                    // حفظ الكاشير الحالي في المتغير العام
                    App.CurrentUser = user;

                    MainWindow main = new MainWindow();
                    main.Show();
                    this.Close();
                }
                else
                {
                    txtError.Text = "بيانات الدخول غير صحيحة";
                }
            }
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
