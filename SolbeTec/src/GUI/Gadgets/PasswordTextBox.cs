/*
 * Pairs a text box whose text starts obscured with a checkbox; ticking the checkbox shows the text
 * and clearing it hides it again.
 */
namespace SolbeTec.GUI.Gadgets
{
    public class PasswordTextBox : StackPanel
    {
        public TextBox Textbox { get; private set; }
        public CheckBox Checkbox { get; private set; }

        public string Text
        {
            get { return Textbox.Text; }
            set { Textbox.Text = value; }
        }

        public PasswordTextBox() : base("passwordTextbox", "stackpanel_password")
        {
            Textbox = new TextBox();
            Textbox.ObscureText = true;
            Checkbox = new CheckBox();
            Checkbox.StyleName = "checkbox_password";

            AddChildGadget(Textbox);
            AddChildGadget(Checkbox);

            // Reads the checkbox state on each change and sets obscuring to its opposite.
            Checkbox.OnValueChanged.DoEveryTime(value =>
            {
                Textbox.ObscureText = !Checkbox.Checked;
            });
        }
    }
}
