using System.Linq;

namespace Jaltatec.Models
{
    /// <summary>
    /// الوردية المفتوحة للمستخدم الحالي.
    /// </summary>
    public static class ShiftManager
    {
        // null عند عدم وجود وردية مفتوحة
        public static WorkShift CurrentShift { get; set; }

        /// <summary>
        /// يبحث عن وردية مفتوحة لهذا المستخدم ويجعلها الوردية الحالية، حتى يكمل الكاشير
        /// البيع بعد إعادة تشغيل البرنامج.
        /// </summary>
        public static bool HasOpenShift(int userId)
        {
            using var db = new OperaPosDbContext();
            CurrentShift = db.WorkShifts
                .Where(s => s.UserId == userId && s.Status == "Open")
                .OrderByDescending(s => s.StartTime)
                .FirstOrDefault();
            return CurrentShift != null;
        }
    }
}
