using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;

namespace A
{
	/// <summary>The login dialog's email and password boxes, as the login state machine finds them.</summary>
	internal sealed class LoginDialogProperties
	{
		internal TextBox login_email;
		internal TextBox login_pass;

		/// <summary>Once the email box is laid out, it takes the focus.</summary>
		internal void SetEmailFocus(bool _updated, rect _contentArea, rect _clipArea)
		{
			if (login_email != null)
			{
				IDE.WindowManager.SetFocus(login_email, true);
			}
		}
	}

	/// <summary>The login dialog's password box and its "show password" check box.</summary>
	internal sealed class LoginDialogParams
	{
		internal LoginDialogProperties dialogProperties;
		internal CheckBox passwordVisibilityCheckBox;

		/// <summary>The password shows as typed while the box is ticked, and as stars otherwise.</summary>
		internal void OnPassVisableChanged(string _value)
		{
			if (dialogProperties?.login_pass != null && passwordVisibilityCheckBox != null)
			{
				dialogProperties.login_pass.ObscureText = !passwordVisibilityCheckBox.Checked;
			}
		}
	}
}
