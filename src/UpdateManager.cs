using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;

public static class UpdateManager
{
    /// <summary>
    /// عنوان ملف التحديث (يحتوي فقط على رقم الإصدار كنص مثل "2.1.4")
    /// </summary>
    public static string VersionUrl => (System.Configuration.ConfigurationManager.AppSettings["UpdateServiceUrl"] ?? "https://updates.example/") + "Update/Index";

    /// <summary>
    /// رابط تحميل ملف التثبيت
    /// </summary>
    public static string InstallerUrl => (System.Configuration.ConfigurationManager.AppSettings["UpdateServiceUrl"] ?? "https://updates.example/") + "files/MarketExplorerInstaller.exe";

    /// <summary>
    /// الإصدار الحالي للتطبيق (من الخصائص)
    /// </summary>
    public static string CurrentVersion =>
    Application.ProductVersion.Split('+')[0].Trim();


    /// <summary>
    /// الدالة التي تتحقق من وجود تحديث جديد
    /// </summary>
    /// <param name="latestVersion">يعيد رقم أحدث إصدار إن وجد</param>
    /// <returns>true إذا كان هناك تحديث متاح</returns>
    public static bool IsUpdateAvailable(out string latestVersion)
    {
        latestVersion = CurrentVersion;

        try
        {
            using WebClient wc = new WebClient();
            latestVersion = wc.DownloadString(VersionUrl).Trim();

            Version currentVer = new Version(CurrentVersion);
            Version latestVer = new Version(latestVersion);

            return latestVer > currentVer;
        }
        catch (Exception ex)
        {
            Debug.WriteLine("فشل التحقق من التحديث: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// يعرض نافذة تسأل المستخدم إن كان يريد تحميل وتثبيت التحديث
    /// </summary>
    /// <param name="latestVersion">الإصدار الجديد</param>
    public static void ShowUpdatePrompt(string latestVersion)
    {
        var result = MessageBox.Show(
            $"📢 يتوفر تحديث جديد للبرنامج (الإصدار {latestVersion})، هل تريد تحميله الآن؟",
            "تحديث متاح",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);

        if (result == DialogResult.Yes)
        {
            DownloadAndInstallUpdate();
        }
    }

    /// <summary>
    /// تحميل ملف التثبيت وتشغيله تلقائيًا ثم إغلاق البرنامج القديم
    /// </summary>
    public static void DownloadAndInstallUpdate()
    {
        try
        {
            string tempPath = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, "MarketExplorerInstaller.exe");

            using WebClient wc = new WebClient();
            wc.DownloadFile(InstallerUrl, tempPath);

            Process.Start(new ProcessStartInfo
            {
                FileName = tempPath,
                UseShellExecute = true
            });

            Application.Exit(); // إغلاق البرنامج القديم
        }
        catch (Exception ex)
        {
            MessageBox.Show("فشل تحميل التحديث:\n" + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
