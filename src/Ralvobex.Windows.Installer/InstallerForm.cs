/*
 * A single-window installer wizard. The user picks a target directory, and the primary button runs
 * Program.Install on a thread-pool task. Progress reports flow back through
 * Progress<InstallerProgress> to drive the bar and status text. Two flags, installing and
 * installed, are the shared state: they block re-entry, block closing mid-install, and switch the
 * primary button from install to finish-and-launch. ExitCode records the outcome for the caller: 1
 * from the start of an install until it succeeds, 0 after success. Failure makes the inputs
 * editable again and offers a retry.
 */
using System;
using System.Drawing;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Ralvobex.Windows.Installer;

internal sealed class InstallerForm : Form
{
    /// <summary>
    /// Dark palette shared by the window, header panel, buttons and status text; PrimaryColor is
    /// the accent for the filled button.
    /// </summary>
    private static readonly Color WindowColor = Color.FromArgb(17, 18, 24);
    private static readonly Color SurfaceColor = Color.FromArgb(28, 30, 39);
    private static readonly Color PrimaryColor = Color.FromArgb(255, 151, 48);
    private static readonly Color MutedColor = Color.FromArgb(164, 169, 184);

    private readonly Label headingLabel;
    private readonly Label descriptionLabel;
    private readonly Label statusLabel;
    private readonly ProgressBar progressBar;
    private readonly TextBox installDirectoryTextBox;
    private readonly Button browseButton;
    private readonly Button primaryButton;
    private readonly Button secondaryButton;
    private readonly CheckBox launchCheckBox;
    /// <summary>
    /// True only while an install task is in flight; BeginInstallAsync checks it to refuse re-entry
    /// and FormClosing checks it to refuse closing.
    /// </summary>
    private bool installing;
    /// <summary>
    /// Set only after Program.Install returns without throwing; from then on the primary button
    /// finishes instead of installing.
    /// </summary>
    private bool installed;

    /// <summary>
    /// Stays at its default 0 if the window closes before any install attempt.
    /// </summary>
    internal int ExitCode { get; private set; }

    internal InstallerForm()
    {
        Text = "岁月穿梭客户端安装程序";
        ClientSize = new Size(960, 640);
        MinimumSize = new Size(820, 560);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        BackColor = WindowColor;
        ForeColor = Color.White;
        // With auto-scaling off, every Location and Size below is a raw pixel value that the form
        // does not rescale.
        AutoScaleMode = AutoScaleMode.None;
        Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular, GraphicsUnit.Point);
        // Uses the running executable's own icon for the title bar and, via ToBitmap, for the
        // header picture.
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty);

        var header = new Panel
        {
            BackColor = SurfaceColor,
            Dock = DockStyle.Top,
            Height = 140,
        };
        var iconPicture = new PictureBox
        {
            Location = new Point(40, 24),
            Size = new Size(92, 92),
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = Icon?.ToBitmap(),
        };
        header.Controls.Add(iconPicture);
        headingLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 27F, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = Color.White,
            Location = new Point(154, 29),
            Text = "安装岁月穿梭",
        };
        header.Controls.Add(headingLabel);
        var subtitle = new Label
        {
            AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = MutedColor,
            Location = new Point(158, 88),
            Text = $"Windows {Program.PackageArchitectureLabel} · {Program.CurrentVersion}",
        };
        header.Controls.Add(subtitle);
        Controls.Add(header);

        // The fixed 880-pixel width fills the 960-pixel client area less a 40-pixel margin on each
        // side; the right anchor stretches it when the window widens.
        descriptionLabel = new Label
        {
            AutoSize = false,
            Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = Color.FromArgb(224, 226, 232),
            Location = new Point(40, 164),
            Size = new Size(880, 64),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Text = "将安装客户端、官方 VPN 运行时及安全连接服务。\r\n选择父目录时，安装程序会自动创建 Ralvobex 子目录。",
        };
        Controls.Add(descriptionLabel);

        var directoryLabel = new Label
        {
            AutoSize = true,
            ForeColor = MutedColor,
            Location = new Point(40, 238),
            Text = "安装目录",
        };
        Controls.Add(directoryLabel);

        installDirectoryTextBox = new TextBox
        {
            BackColor = Color.FromArgb(35, 37, 47),
            BorderStyle = BorderStyle.FixedSingle,
            ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular, GraphicsUnit.Point),
            Location = new Point(40, 270),
            Size = new Size(720, 42),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Text = Program.DefaultInstallDirectory,
        };
        Controls.Add(installDirectoryTextBox);

        // Browse sits to the right of the 720-pixel text box (40 + 720 + a 20-pixel gap = 780),
        // and both follow the right edge on resize.
        browseButton = CreateButton("浏览…", filled: false);
        browseButton.Location = new Point(780, 267);
        browseButton.Size = new Size(140, 44);
        browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        browseButton.Click += BrowseButton_Click;
        Controls.Add(browseButton);

        statusLabel = new Label
        {
            AutoEllipsis = true,
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = MutedColor,
            Location = new Point(40, 337),
            Size = new Size(880, 38),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Text = "选择安装位置后，点击“安装”",
        };
        Controls.Add(statusLabel);

        progressBar = new ProgressBar
        {
            Location = new Point(40, 382),
            Size = new Size(880, 14),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Minimum = 0,
            Maximum = 100,
            Style = ProgressBarStyle.Continuous,
        };
        Controls.Add(progressBar);

        // Hidden until a successful install; its checked state decides whether the client starts
        // when the primary button is pressed afterwards.
        launchCheckBox = new CheckBox
        {
            AutoSize = true,
            Checked = true,
            ForeColor = Color.FromArgb(224, 226, 232),
            Location = new Point(40, 518),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            Text = "安装完成后启动岁月穿梭客户端",
            Visible = false,
        };
        Controls.Add(launchCheckBox);

        secondaryButton = CreateButton("取消", filled: false);
        secondaryButton.Location = new Point(650, 560);
        secondaryButton.Size = new Size(130, 46);
        secondaryButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // Closing goes through FormClosing, which cancels it while installing is true.
        secondaryButton.Click += (_, _) => Close();
        Controls.Add(secondaryButton);

        primaryButton = CreateButton("安装", filled: true);
        primaryButton.Location = new Point(790, 560);
        primaryButton.Size = new Size(130, 46);
        primaryButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        primaryButton.Click += PrimaryButton_Click;
        // Enter presses the install/finish button and Escape presses the cancel/close button.
        AcceptButton = primaryButton;
        CancelButton = secondaryButton;

        Controls.Add(primaryButton);
        FormClosing += InstallerForm_FormClosing;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Color.FromArgb(47, 50, 61));
        // Draws a divider 132 pixels above the bottom edge, inset 40 pixels on each side; at the
        // default 640-pixel height it lands at y = 508, just above the launch check box at y =
        // 518, and it follows the bottom edge on resize.
        e.Graphics.DrawLine(pen, 40, ClientSize.Height - 132, ClientSize.Width - 40, ClientSize.Height - 132);
    }

    /// <summary>
    /// Builds a flat button in one of two styles: filled uses the accent color for both background
    /// and border with dark text, while outline uses the surface color with a grey border and white
    /// text. Callers still set Location and Size.
    /// </summary>
    private static Button CreateButton(string text, bool filled)
    {
        return new Button
        {
            BackColor = filled ? PrimaryColor : SurfaceColor,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = filled ? Color.FromArgb(28, 22, 16) : Color.White,
            Size = new Size(130, 46),
            Text = text,
            UseVisualStyleBackColor = false,
            FlatAppearance =
            {
                BorderColor = filled ? PrimaryColor : Color.FromArgb(76, 79, 92),
                BorderSize = 1,
            },
        };
    }

    /// <summary>
    /// Runs as an async event handler, so the message loop keeps running while the install is
    /// awaited. After a successful install the same button means finish: it optionally launches the
    /// client and then closes. If launching throws, a warning is shown and the window stays open.
    /// </summary>
    private async void PrimaryButton_Click(object? sender, EventArgs e)
    {
        if (installed)
        {
            try
            {
                if (launchCheckBox.Checked)
                {
                    Program.LaunchClient();
                }

                Close();
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    "客户端已安装完成，但没有自动启动：" + exception.Message,
                    "无法启动客户端",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            return;
        }

        await BeginInstallAsync();
    }

    private async Task BeginInstallAsync()
    {
        // Stops a second click from starting another install while one is running or after one has
        // succeeded.
        if (installing || installed)
        {
            return;
        }

        // This check runs before any state changes, so declining here leaves the form as it was
        // and the user can simply click again.
        if (Program.IsClientRunning())
        {
            MessageBox.Show(
                this,
                "岁月穿梭客户端正在运行。请先从任务栏托盘退出客户端，然后点击“安装”重试。安装程序不会带着旧进程覆盖文件。",
                "请先退出岁月穿梭",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // From here on the window cannot be closed and the inputs are disabled until the finally
        // block clears installing; ExitCode reads failure until the task completes successfully.
        installing = true;
        ExitCode = 1;
        primaryButton.Enabled = false;
        secondaryButton.Enabled = false;
        installDirectoryTextBox.Enabled = false;
        browseButton.Enabled = false;
        launchCheckBox.Visible = false;
        headingLabel.Text = "正在安装岁月穿梭";
        descriptionLabel.Text = "请稍候，安装程序正在配置 Windows 安全连接组件。\r\n安装过程中请不要关闭此窗口。";
        statusLabel.ForeColor = MutedColor;
        statusLabel.Text = "正在开始安装…";
        // Widens the status label to the current client width less the two 40-pixel margins, since
        // the window may have been resized.
        statusLabel.Size = new Size(ClientSize.Width - 80, 38);
        progressBar.Visible = true;
        progressBar.Value = 1;

        // Progress<T> captures the UI synchronization context here, so this callback runs on the
        // UI thread even though reports come from the background task. Percent is clamped to
        // 0–100, so 120 shows as 100 and -5 as 0.
        var progress = new Progress<InstallerProgress>(update =>
        {
            progressBar.Value = Math.Clamp(update.Percent, progressBar.Minimum, progressBar.Maximum);
            statusLabel.Text = update.Message;
        });

        try
        {
            // The text is read on the UI thread before Task.Run, so the background lambda never
            // touches a control.
            var requestedInstallDirectory = installDirectoryTextBox.Text;
            // Program.Install runs on the thread pool; any exception it throws resurfaces at this
            // await and goes to ShowFailure.
            await Task.Run(() => Program.Install(requestedInstallDirectory, progress));
            // The directory and browse controls stay disabled after success, so the path cannot be
            // changed once installed.
            installed = true;
            ExitCode = 0;
            headingLabel.Text = "安装完成";
            descriptionLabel.Text = "岁月穿梭客户端和安全连接组件已准备就绪。\r\n现在可以启动客户端并登录使用。";
            statusLabel.ForeColor = Color.FromArgb(103, 220, 151);
            statusLabel.Text = "所有组件均已成功安装";
            progressBar.Value = 100;
            launchCheckBox.Visible = true;
            primaryButton.Text = "完成";
            primaryButton.Enabled = true;
            secondaryButton.Text = "关闭";
            secondaryButton.Enabled = true;
        }
        catch (Exception exception)
        {
            ShowFailure(exception);
        }
        finally
        {
            // Cleared on both success and failure so the window can be closed again.
            installing = false;
        }
    }

    /// <summary>
    /// Puts the form into a retryable error state: the inputs are re-enabled, and because installed
    /// is false the primary button, now labelled retry, routes back to BeginInstallAsync.
    /// </summary>
    private void ShowFailure(Exception error)
    {
        installed = false;
        ExitCode = 1;
        headingLabel.Text = "安装未完成";
        descriptionLabel.Text = "安装程序没有更改或已恢复原来的客户端。\r\n请检查下面的错误信息后重试。";
        statusLabel.ForeColor = Color.FromArgb(255, 120, 120);
        // Ellipsis is turned off and the label grown to 112 pixels, so the multi-line message and
        // the log path wrap instead of being cut to one line.
        statusLabel.AutoEllipsis = false;
        statusLabel.Size = new Size(ClientSize.Width - 80, 112);
        statusLabel.Text = error.Message + "\r\n安装日志：" + Program.InstallerLogPath;
        progressBar.Visible = false;
        progressBar.Value = 0;
        launchCheckBox.Visible = false;
        primaryButton.Text = "重试";
        primaryButton.Enabled = true;
        secondaryButton.Text = "关闭";
        secondaryButton.Enabled = true;
        installDirectoryTextBox.Enabled = true;
        browseButton.Enabled = true;
    }

    /// <summary>
    /// Opens the folder picker at Program Files and always produces a path whose last segment is
    /// Ralvobex, compared case-insensitively.
    /// </summary>
    private void BrowseButton_Click(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "选择安装位置；程序会自动创建 Ralvobex 子目录",
            UseDescriptionForTitle = true,
            SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            ShowNewFolderButton = true,
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // Trailing separators are trimmed only for the name check. A pick of C:\Apps\Ralvobex\
            // is recognised and kept as chosen, while C:\Program Files becomes C:\Program
            // Files\Ralvobex.
            var selectedPath = dialog.SelectedPath.TrimEnd(Path.DirectorySeparatorChar);
            installDirectoryTextBox.Text = string.Equals(
                Path.GetFileName(selectedPath),
                "Ralvobex",
                StringComparison.OrdinalIgnoreCase)
                ? dialog.SelectedPath
                : Path.Combine(dialog.SelectedPath, "Ralvobex");
        }
    }

    private void InstallerForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!installing)
        {
            return;
        }

        // Cancels the close while installing and beeps instead.
        e.Cancel = true;
        SystemSounds.Beep.Play();
    }
}
