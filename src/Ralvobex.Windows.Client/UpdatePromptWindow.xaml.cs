/*
 * Dialog that shows the released version and build, and sets DialogResult to true when the install
 * button is clicked.
 */
using System.Windows;

namespace Ralvobex.Windows.Client;

public partial class UpdatePromptWindow : Window
{
    public UpdatePromptWindow(string latestVersion, string latestBuild)
    {
        InitializeComponent();
        MessageText.Text = $"岁月穿梭 Windows 客户端 {latestVersion} ({latestBuild}) 已发布，是否前往官网下载安装？";
    }

    private void Install_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
