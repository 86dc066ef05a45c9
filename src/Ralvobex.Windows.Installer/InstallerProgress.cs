/*
 * Carries one progress report: a percent and a status message.
 */
namespace Ralvobex.Windows.Installer;

internal readonly record struct InstallerProgress(int Percent, string Message);
