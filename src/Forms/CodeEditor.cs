/*
 * Shows the given bytes decoded as UTF-8 in a read-only, non-wrapping multiline text box that
 * fills an 800x600 window.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace AlsaLix.Forms
{
    /// <summary>
    /// 只读显示文本文件
    /// </summary>
    internal class CodeEditor : Form
    {
        private TextBox CodeTextBox;

        public CodeEditor(byte[] bytes)
        {
            InitializeComponent();
            CodeTextBox.Text = Encoding.UTF8.GetString(bytes);
        }

        private void InitializeComponent()
        {
            this.CodeTextBox = new TextBox();
            this.SuspendLayout();
            // 
            // CodeTextBox
            // 
            this.CodeTextBox.Dock = DockStyle.Fill;
            this.CodeTextBox.Font = new Font("Consolas", 10.5F);
            this.CodeTextBox.Multiline = true;
            this.CodeTextBox.ReadOnly = true;
            this.CodeTextBox.ScrollBars = ScrollBars.Both;
            this.CodeTextBox.WordWrap = false;
            // 
            // CodeEditor
            // 
            this.ClientSize = new Size(800, 600);
            this.Controls.Add(this.CodeTextBox);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "查看文件";
            this.ResumeLayout(false);
        }
    }
}
