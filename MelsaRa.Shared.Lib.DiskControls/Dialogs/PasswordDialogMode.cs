namespace MelsaRa.Shared.Lib.DiskControls.Dialogs;

/// <summary>Whether the dialog is creating a new password (asked twice) or unlocking with an existing one.</summary>
public enum PasswordDialogMode
{
  /// <summary>Confirms the password by letting the user type it twice.</summary>
  Create,

  /// <summary>Unlocks with an existing password.</summary>
  Verify
}
