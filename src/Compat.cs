// Members that the files call and that .NET Framework 4.8 lacks (the BCL ones come from Polyfill).
using System.Runtime.CompilerServices;

namespace MarketExplorerWinForms
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            // Visual styles are enabled before any window is created. Passing false to
            // SetCompatibleTextRenderingDefault makes controls draw text with GDI, and it must be
            // called before the first window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    public static class AppForm_Settings
    {
        public static Icon? ApplicationIcon { get; set; }
    }
}

internal static class TextBoxCompat
{
    /// <summary>
    /// The weak table holds each hint label only as long as its text box is alive, and never keeps
    /// the box alive by itself.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(TextBox box)
    {
        // نص إرشادي رمادي يظهر داخل المربع ما دام فارغًا.
        public string PlaceholderText
        {
            // Returns an empty string when no placeholder was ever set, without creating a label.
            get => Placeholders.TryGetValue(box, out var label) ? label.Text : "";
            set
            {
                // The factory runs only on the first set for a box, so the click and TextChanged
                // handlers are wired once. Later sets only change the text.
                var label = Placeholders.GetValue(box, b =>
                {
                    var hint = new Label { ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Dock = DockStyle.Fill, Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => b.Focus();
                    b.TextChanged += (_, _) => hint.Visible = b.TextLength == 0;
                    b.Controls.Add(hint);
                    return hint;
                });
                label.Text = value;
            }
        }
    }
}

internal static class HttpRequestExceptionCompat
{
    extension(HttpRequestException ex)
    {
        // رمز حالة HTTP الذي حفظه مرسل الطلب في Data (خاصية net48 غير موجودة).
        public System.Net.HttpStatusCode? StatusCode => ex.Data["StatusCode"] as System.Net.HttpStatusCode?;
    }
}

internal static class NumberCompat
{
    extension(double)
    {
        // Returns false for NaN and for both infinities.
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

internal static class HttpStatusCompat
{
    extension(System.Net.HttpStatusCode)
    {
        public static System.Net.HttpStatusCode TooManyRequests => (System.Net.HttpStatusCode)429;
    }
}

internal static class EnvironmentCompat
{
    extension(Environment)
    {
        // Gives milliseconds from the Stopwatch timestamp. For example, a frequency of 10,000,000
        // gives 10,000 ticks per ms, so a timestamp of 25,000,000 becomes 2,500.
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
    }
}

namespace System.Runtime.CompilerServices
{
    // The compiler's helper for array[a..b] (net48 lacks it).
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            // Resolves from-end indices against the array length. For example, 2..^3 on ten items
            // gives offset 2 and length 5. A range outside the array throws
            // ArgumentOutOfRangeException.
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
