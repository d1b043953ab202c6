/*
 * Holds a fixed table of eight remote-access and screen-reader remote tools, each built from
 * positional arguments: an id, a display name, a list of process names, a second list of process
 * names, port numbers, an optional hotkey text and a flag.
 */
namespace ZalnoNo.Windows;

public static class RemoteToolCatalog
{
    /// <summary>
    /// In every entry whose second name list is not empty, those names also appear in the first
    /// list. Only NVDA Remote has a hotkey string, and only NVDA Remote, Remote Desktop and VNC
    /// list ports.
    /// </summary>
    public static readonly RemoteToolInfo[] Tools =
    [
        new("rim", "Remote Incident Manager", ["RIM", "RIMClient", "RIMAgent", "RIMService", "RemoteIncidentManager", "RemoteIncidentManagerAgent"], [], [], null, false),
        new("nvda-remote", "NVDA Remote", ["nvda"], [], [6837], "NVDA+F11", false),
        new("jaws-tandem", "JAWS Tandem", ["TandemCenter", "Tandem", "FSTandem"], [], [], null, false),
        new("teamviewer", "TeamViewer", ["TeamViewer", "TeamViewer_Service", "TeamViewer_Desktop", "tv_w32", "tv_x64"], ["TeamViewer_Desktop"], [], null, true),
        new("anydesk", "AnyDesk", ["AnyDesk"], [], [], null, false),
        new("rdp-client", "Remote Desktop", ["mstsc", "msrdc", "RdClient.Windows"], [], [3389], null, true),
        new("chrome-remote-desktop", "Chrome Remote Desktop", ["remoting_host", "remoting_desktop", "remote_assistance_host"], ["remoting_desktop", "remote_assistance_host"], [], null, true),
        new("vnc", "VNC", ["vncviewer", "tvnviewer", "tvnserver", "winvnc", "vncserver", "uvnc_service", "vncserver-x11"], [], [5900, 5901, 5902], null, true)
    ];
}
