/*
 * Holds the signed-in user's state in static properties shared by every caller in the process.
 * SetApiSession validates and stores a login result, and Clear puts every field back to its
 * signed-out default. The computed properties derive authentication, admin rights and a
 * subscription label from the stored level and token.
 */
using System;

namespace MarketExplorerWinForms.Helpers
{
    public static class Session
    {
        // بيانات الجلسة الحالية
        public static Guid CurrentUserId { get; set; } = Guid.Empty;
        public static string CurrentUserName { get; set; } = string.Empty;
        /// <summary>
        /// Level 1 is the signed-out default and maps to the basic subscription label.
        /// SetApiSession accepts only 2 or 3, and IsAdmin needs 3.
        /// </summary>
        public static int CurrentUserAcc { get; set; } = 1;
        public static Guid CurrentSessionId { get; set; } = Guid.Empty; // معرّف الجلسة في قاعدة البيانات
        /// <summary>
        /// Only SetApiSession and Clear can change the token, and IsAuthenticated needs it to be
        /// non-blank together with a non-empty user id.
        /// </summary>
        public static string AccessToken { get; private set; } = string.Empty;
        public static DateTime SubscriptionExpiryDate { get; private set; } = DateTime.MinValue;
        public static int SubscriptionDaysLeft { get; private set; } = 0;

        // هل المستخدم مصادق عليه
        public static bool IsAuthenticated => CurrentUserId != Guid.Empty && !string.IsNullOrWhiteSpace(AccessToken);

        // هل المستخدم مدير النظام
        public static bool IsAdmin => IsAuthenticated && CurrentUserAcc == 3;

        // نوع الاشتراك بناءً على الصلاحية
        public static string SubscriptionType => CurrentUserAcc switch
        {
            <= 1 => "الاشتراك الأساسي",
            2 => "الباقة الكاملة",
            3 => "مدير النظام",
            _ => "غير معروف"
        };

        public static void SetApiSession(Guid userId, string userName, int userAcc, string token, DateTime expiryDate, int daysLeft)
        {
            if (userId == Guid.Empty)
                throw new ArgumentException("معرّف المستخدم غير صالح.");

            if (string.IsNullOrWhiteSpace(token))
                throw new ArgumentException("رمز الدخول غير صالح.");

            if (userAcc is not (2 or 3))
                throw new ArgumentException("صلاحية المستخدم غير مدعومة.");

            if (expiryDate == DateTime.MinValue)
                throw new ArgumentException("تاريخ انتهاء الاشتراك غير صالح.");

            CurrentUserId = userId;
            CurrentUserName = userName;
            CurrentUserAcc = userAcc;
            // A new login always starts with no database session id, so it has to be assigned
            // after this call.
            CurrentSessionId = Guid.Empty;
            AccessToken = token;
            SubscriptionExpiryDate = expiryDate;
            // Negative counts are clamped, so a daysLeft of -3 is stored as 0.
            SubscriptionDaysLeft = Math.Max(0, daysLeft);
        }

        // مسح بيانات الجلسة عند تسجيل الخروج
        public static void Clear()
        {
            CurrentUserId = Guid.Empty;
            CurrentUserName = string.Empty;
            CurrentUserAcc = 1;
            CurrentSessionId = Guid.Empty;
            AccessToken = string.Empty;
            SubscriptionExpiryDate = DateTime.MinValue;
            SubscriptionDaysLeft = 0;
        }
    }
}
