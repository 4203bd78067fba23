/*
 * Entry point: lets the CLOUD_SERVER and CLOUD_PIN_SHA256 environment variables replace
 * CloudConfig's server and pin, then runs MainForm in a single-threaded apartment.
 */
using System;
using System.Windows.Forms;

namespace DorleLia;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // 服务器地址和证书指纹可由环境变量覆盖；未设置时保留 CloudConfig 里的默认值
        CloudConfig.Server = Environment.GetEnvironmentVariable("CLOUD_SERVER") ?? CloudConfig.Server;
        CloudConfig.PinSha256 = Environment.GetEnvironmentVariable("CLOUD_PIN_SHA256") ?? CloudConfig.PinSha256;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Run returns only when MainForm closes.
        Application.Run(new MainForm());
    }
}
