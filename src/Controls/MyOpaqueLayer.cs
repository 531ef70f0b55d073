/*
 * Paints a full-size cover over whatever lies beneath it, and can hold a 48x48 loading picture in
 * its centre. The Opaque style skips the background pass, and the WS_EX_TRANSPARENT extended style
 * lets the controls underneath paint first. OnPaint then fills the whole client area with
 * BackColor, either blended by Alpha or solid, depending on TransparentBG. Changing either
 * property invalidates the control, so the next paint uses the new value.
 */
using AlsaLix.Properties;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AlsaLix.Controls
{
    [ToolboxBitmap(typeof(MyOpaqueLayer))]
    public class MyOpaqueLayer : Control
    {
        #region 公共变量

        private bool _transparentBG = true;//透明还是半透明
        /// <summary>
        /// Used as the alpha channel in Color.FromArgb, which only accepts 0 to 255. At 0 the cover
        /// is invisible and at 255 it is solid.
        /// </summary>
        private int _alpha = 125;//透明度,
        #endregion 公共变量

        private readonly System.ComponentModel.Container components = new System.ComponentModel.Container();

        public MyOpaqueLayer()
            : this(125, true)
        {
        }

        public MyOpaqueLayer(int alpha, bool isShowLoadingImage)
        {
            // With Opaque set, no background is erased, so the fill in OnPaint is the only thing
            // drawn over the area.
            this.SetStyle(ControlStyles.Opaque, true);
            this.CreateControl();
            _alpha = alpha;

            if (isShowLoadingImage)
            {
                var pb = new PictureBox()
                {
                    Name = "pictureBox_Loading",
                    BackColor = Color.White,
                    Image = Resources.loading,
                    Size = new Size(48, 48),
                    SizeMode = PictureBoxSizeMode.StretchImage
                };
                // For example, in a 200x100 control at (0,0) the picture lands at (76,26). With
                // Anchor set to None it keeps that relative centre when the parent resizes the
                // layer.
                var point = new Point(this.Location.X + (this.Width - pb.Width) / 2, this.Location.Y + (this.Height - pb.Height) / 2);
                pb.Location = point;
                pb.Anchor = AnchorStyles.None;
                this.Controls.Add(pb);
            }
        }

        #region 重写Dispose函数

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion 重写Dispose函数

        protected override void OnPaint(PaintEventArgs e)
        {
            Pen p;
            SolidBrush b;
            if (_transparentBG)
            {
                // With the default alpha of 125 and a white BackColor this gives
                // ARGB(125,255,255,255), a half-see-through white.
                var c = Color.FromArgb(_alpha, this.BackColor);
                p = new Pen(c, 0);
                b = new SolidBrush(c);
            }
            else
            {
                p = new Pen(this.BackColor, 0);
                b = new SolidBrush(this.BackColor);
            }

            base.OnPaint(e);
            var width = base.Size.Width;
            var height = base.Size.Height;
            // A pen width of 0 draws a one-pixel outline before the same rectangle is filled.
            e.Graphics.DrawRectangle(p, 0, 0, width, height);
            e.Graphics.FillRectangle(b, 0, 0, width, height);
            p.Dispose();
            b.Dispose();
        }

        //重写CreateParams是为了支持透明
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x00000020;//WS_EX_TRANSPARENT
                return cp;
            }
        }

        #region 公共属性

        [CategoryAttribute("MyOpaqueLayer"), DescriptionAttribute("是否使用透明,默认为True")]
        public bool TransparentBG
        {
            get { return _transparentBG; }
            set
            {
                _transparentBG = value;
                this.Invalidate();
            }
        }

        [CategoryAttribute("MyOpaqueLayer"), DescriptionAttribute("设置透明度")]
        public int Alpha
        {
            get { return _alpha; }
            set
            {
                _alpha = value;
                this.Invalidate();
            }
        }

        #endregion 公共属性
    }
}
