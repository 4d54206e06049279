/*
 * Shows InformativeMessageBox using either WPF or Windows Forms message box types. The WPF
 * overload converts its buttons and icon to the Windows Forms enums, shows the box modally and
 * maps the Windows Forms result back. The Forms overload passes values straight through and
 * returns the raw result. ShowNoWait shows the box without blocking and hands it back to the
 * caller. Module number, error number and stack are passed on unchanged.
 */
using RallaLin.Shared.Dialogs;
using System.Windows;

namespace RallaLin.Shared.Helpers
{
	public static class InformativeMessageBoxHelper
	{
		/// <summary>
		/// Calling Show with only a message and a caption binds to the Windows Forms overload
		/// below, because this one requires buttons.
		/// </summary>
		public static MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon = MessageBoxImage.None, string moduleNumber = null, string errorNumber = null, string stack = null, Window owner = null)
		{
			InformativeMessageBox msgBox = new InformativeMessageBox(message, caption, ConvertToFormsButtons(buttons), ConvertToFormsIcons(icon), moduleNumber, errorNumber, stack);
			if (owner != null)
			{
				msgBox.Owner = owner;
			}
			// Blocks until the box closes; Result is read only after that.
			msgBox.ShowDialog();

			// convert resulting dialog result into message box response for compatibility with WPF stuff
			switch (msgBox.Result)
			{
				case System.Windows.Forms.DialogResult.Yes:
					return MessageBoxResult.Yes;
				case System.Windows.Forms.DialogResult.No:
					return MessageBoxResult.No;
				case System.Windows.Forms.DialogResult.OK:
					return MessageBoxResult.OK;
				case System.Windows.Forms.DialogResult.Cancel:
					return MessageBoxResult.Cancel;
				// None, and any result not listed such as Abort or Retry, comes back as OK.
				case System.Windows.Forms.DialogResult.None:
				default:
					return MessageBoxResult.OK;
			}
		}

		public static System.Windows.Forms.DialogResult Show(string message, string caption = null, System.Windows.Forms.MessageBoxButtons buttons = System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon icon = System.Windows.Forms.MessageBoxIcon.None, string moduleNumber = null, string errorNumber = null, string stack = null, Window owner = null)
		{
			InformativeMessageBox msgBox = new InformativeMessageBox(message, caption, buttons, icon, moduleNumber, errorNumber, stack);
			if (owner != null)
			{
				msgBox.Owner = owner;
			}
			msgBox.ShowDialog();

			return msgBox.Result;
		}

		/// <summary>
		/// Returns at once; the caller gets the open box and is responsible for closing it.
		/// </summary>
		public static InformativeMessageBox ShowNoWait(string message, string caption = null, System.Windows.Forms.MessageBoxButtons buttons = System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon icon = System.Windows.Forms.MessageBoxIcon.None, string moduleNumber = null, string errorNumber = null, string stack = null, Window owner = null)
		{
			InformativeMessageBox msgBox = new InformativeMessageBox(message, caption, buttons, icon, moduleNumber, errorNumber, stack);
			if (owner != null)
			{
				msgBox.Owner = owner;
			}

			msgBox.Show();
			return msgBox;
		}


		private static System.Windows.Forms.MessageBoxIcon ConvertToFormsIcons(MessageBoxImage icon)
		{
			switch (icon)
			{
				// MessageBoxImage.Error and Stop share Hand's value, Warning shares Exclamation's
				// and Information shares Asterisk's, so those values reach the matching cases too.
				case MessageBoxImage.Hand:
					return System.Windows.Forms.MessageBoxIcon.Hand;
				case MessageBoxImage.Asterisk:
					return System.Windows.Forms.MessageBoxIcon.Asterisk;
				case MessageBoxImage.Exclamation:
					return System.Windows.Forms.MessageBoxIcon.Exclamation;
				case MessageBoxImage.Question:
					return System.Windows.Forms.MessageBoxIcon.Question;
				case MessageBoxImage.None:
				default:
					return System.Windows.Forms.MessageBoxIcon.None;
			}
		}

		private static System.Windows.Forms.MessageBoxButtons ConvertToFormsButtons(MessageBoxButton buttons)
		{
			// All four WPF button sets have a case; the default only catches values outside the
			// enum.
			switch (buttons)
			{
				case MessageBoxButton.YesNo:
					return System.Windows.Forms.MessageBoxButtons.YesNo;
				case MessageBoxButton.OK:
					return System.Windows.Forms.MessageBoxButtons.OK;
				case MessageBoxButton.OKCancel:
					return System.Windows.Forms.MessageBoxButtons.OKCancel;
				case MessageBoxButton.YesNoCancel:
					return System.Windows.Forms.MessageBoxButtons.YesNoCancel;
				default:
					return System.Windows.Forms.MessageBoxButtons.OK;
			}
		}
	}
}
