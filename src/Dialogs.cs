/*
 * The app's questions and notes, as task dialogs: the button says what it does ("Disconnect",
 * "Uninstall"), not Yes or No. Task dialogs need comctl32 6, which Application.EnableVisualStyles
 * turns on (Program does, before any window).
 */
namespace Torritia;

internal static class Dialogs
{
    /// Asks before doing something: true only when the person presses the button. Cancel says
    /// cancel, or "Cancel" in the app's language; Esc or closing the dialog is Cancel too. A
    /// danger question shows the warning sign and has Cancel as the default.
    public static bool Confirm(IWin32Window? owner, string title, string text, string button, bool danger, string? cancel = null)
    {
        var yes = new TaskDialogButton(button);
        var no = new TaskDialogButton(cancel ?? Lang.T("Cancel"));
        var page = Page(title, text, danger ? TaskDialogIcon.Warning : TaskDialogIcon.None, yes, no);
        page.DefaultButton = danger ? no : yes;
        return Show(owner, page) == yes;
    }

    /// A note with an OK button: the error sign when alert, else the information sign.
    public static void Note(IWin32Window? owner, string title, string text, bool alert) =>
        Show(owner, Page(title, text, alert ? TaskDialogIcon.Error : TaskDialogIcon.Information, new TaskDialogButton(Lang.T("OK"))));

    static TaskDialogPage Page(string title, string text, TaskDialogIcon icon, params TaskDialogButton[] buttons)
    {
        var page = new TaskDialogPage
        {
            Caption = Lang.T("Torritia"), Heading = title, Text = text, Icon = icon,
            AllowCancel = true, SizeToContent = true,
        };
        foreach (var b in buttons) page.Buttons.Add(b);
        return page;
    }

    /// Above the owner when it's on screen; on its own (centred, in the taskbar) otherwise.
    static TaskDialogButton Show(IWin32Window? owner, TaskDialogPage page) =>
        owner is null or Control { IsDisposed: true } or Control { Visible: false }
            ? TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterScreen)
            : TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterOwner);
}
