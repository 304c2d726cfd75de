/*
 * Three enumerations listing a message dialog's results, button sets and icons; each defaults to
 * its first member.
 */
using System.Windows;

namespace DralaFen.App.Views;

public enum MessageDialogResult
{
    Ok,
    Yes,
    No,
    Cancel
}

public enum MessageDialogButtons
{
    Ok,
    YesNo,
    OkCancel
}

public enum MessageDialogIcon
{
    None,
    Info,
    Warning,
    Error
}
