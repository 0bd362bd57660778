/*
 * Signs a user in by checking the entered name and password against active users, creating a
 * manager account from those same entries when the users table is empty. On success it stores the
 * user in App.CurrentUser, turns a stored plain-text password into hash form, and replaces this
 * window with MainWindow.
 */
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

            // Empty fields stop here, before any database access.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                txtError.Text = "الرجاء إدخال البيانات كاملة";
                return;
            }

            using (var db = new Models.OperaPosDbContext())
            {
                // إذا لم يوجد أي مستخدم يُنشأ حساب المدير بالبيانات المدخلة
                if (!db.Users.Any())
                {
                    // On first run the typed credentials become a Manager account, and the lookup
                    // below then finds it in the same context.
                    var admin = new Models.User
                    {
                        Username = username,
                        PasswordHash = Helpers.SecurityManager.HashPassword(password),
                        Role = "Manager",
                        FullName = "المدير العام",
                        IsActive = true
                    };
                    db.Users.Add(admin);
                    db.SaveChanges();

                    MessageBox.Show("تم إنشاء حساب المدير باسم المستخدم وكلمة المرور المدخلة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // البحث عن المستخدم
                var user = db.Users.Where(u => u.Username == username && u.IsActive == true).AsEnumerable()
                    .FirstOrDefault(u => Helpers.SecurityManager.VerifyPassword(password, u.PasswordHash));

                // The lookup filters by name and active flag in the query and runs VerifyPassword
                // in memory after AsEnumerable. A null result covers an unknown name, an inactive
                // account and a wrong password alike.
                if (user != null)
                {
                    // كلمة مرور قديمة محفوظة كنص صريح تُحفظ الآن بصيغة التجزئة
                    if (!Helpers.SecurityManager.IsPasswordHash(user.PasswordHash))
                    {
                        // The stored value matched but is not in hash form, so it is replaced with
                        // a hash of the password just entered.
                        user.PasswordHash = Helpers.SecurityManager.HashPassword(password);
                        db.SaveChanges();
                    }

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
            // Shutdown ends the whole application, not only this window.
            Application.Current.Shutdown();
        }
    }
}
