using System.Xml.Linq;

namespace Signage.Player.DeviceSetup;

/// <summary>
/// The Windows Assigned Access configuration that locks one account to the player: the player is
/// the only allowed app, starts automatically, and the taskbar is hidden.
/// </summary>
public static class AssignedAccessXml
{
    /// <summary>The fixed profile id, so applying again replaces the same profile.</summary>
    public const string ProfileId = "{6C1B6E8A-3F52-4C1E-9A0B-5D2E7F4A9C31}";

    private static readonly XNamespace Config = "http://schemas.microsoft.com/AssignedAccess/2017/config";
    private static readonly XNamespace Rs5 = "http://schemas.microsoft.com/AssignedAccess/201810/config";

    /// <summary>The configuration XML for <paramref name="accountName"/> running <paramref name="executablePath"/>.</summary>
    public static string Build(string accountName, string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountName);
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        var document = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement(Config + "AssignedAccessConfiguration",
                new XAttribute("xmlns", Config.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "rs5", Rs5.NamespaceName),
                new XElement(Config + "Profiles",
                    new XElement(Config + "Profile",
                        new XAttribute("Id", ProfileId),
                        new XElement(Config + "AllAppsList",
                            new XElement(Config + "AllowedApps",
                                new XElement(Config + "App",
                                    new XAttribute("DesktopAppPath", executablePath),
                                    new XAttribute(Rs5 + "AutoLaunch", "true")))),
                        new XElement(Config + "Taskbar", new XAttribute("ShowTaskbar", "false")))),
                new XElement(Config + "Configs",
                    new XElement(Config + "Config",
                        new XElement(Config + "Account", accountName),
                        new XElement(Config + "DefaultProfile", new XAttribute("Id", ProfileId))))));
        return document.Declaration + Environment.NewLine + document;
    }
}
