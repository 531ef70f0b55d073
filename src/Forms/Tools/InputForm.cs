/*
 * Shows a prompt with a message, a text box prefilled with a default value and one confirm button,
 * and exposes the typed text through Input. The constructor only stores the three strings; the
 * Load handler copies them into the controls. Clicking the button copies the box's text into Input
 * and closes the form. If the form is closed any other way, Input keeps its initial empty string.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;

namespace AlsaLix.Forms.Tools
{
    [SuppressMessage("ReSharper", "LocalizableElement")]

    public class InputForm : Form
    {
        private string _message;
        private string _defaultMessage;
        private string _title;

        private System.ComponentModel.IContainer components;
        private Label MessageLabel;
        private TextBox Textbox;
        private Button button1;

        public InputForm(string message, string title, string defaultMessage)
        {
            InitializeComponent();
            _message = message;
            _defaultMessage = defaultMessage;
            _title = title;
        }

        public string Input { get; private set; } = string.Empty;

        private void InputForm_Load(object sender, EventArgs e)
        {
            this.Text = _title;
            Textbox.Text = _defaultMessage;
            // Selecting the whole default text lets the first keystroke replace it.
            Textbox.SelectAll();
            MessageLabel.Text = _message;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Input = Textbox.Text;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(InputForm));
            this.MessageLabel = new Label();
            this.Textbox = new TextBox();
            this.button1 = new Button();
            this.SuspendLayout();
            // 
            // MessageLabel
            // 
            this.MessageLabel.AutoSize = true;
            this.MessageLabel.Font = new Font("微软雅黑", 10.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.MessageLabel.Location = new Point(12, 13);
            this.MessageLabel.Name = "MessageLabel";
            this.MessageLabel.Size = new Size(68, 20);
            this.MessageLabel.TabIndex = 0;
            this.MessageLabel.Text = "Message";
            // 
            // Textbox
            // 
            this.Textbox.Location = new Point(16, 46);
            this.Textbox.Name = "Textbox";
            this.Textbox.Size = new Size(379, 23);
            this.Textbox.TabIndex = 1;
            // 
            // button1
            // 
            this.button1.Location = new Point(320, 76);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 25);
            this.button1.TabIndex = 2;
            this.button1.Text = "确定";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // InputForm
            // 
            this.AutoScaleDimensions = new SizeF(7F, 17F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(407, 107);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.Textbox);
            this.Controls.Add(this.MessageLabel);
            this.Font = new Font("微软雅黑", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = FormBorderStyle.Fixed3D;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.Name = "InputForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Load += new EventHandler(this.InputForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
