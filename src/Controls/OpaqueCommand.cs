using System;
using System.Windows.Forms;

namespace AlsaLix.Controls
{
    /// <summary>
    /// Holds one overlay per instance; the first ShowOpaqueLayer call fixes its parent, alpha and
    /// image, later calls only re-show it.
    /// </summary>
    internal class OpaqueCommand
    {
        private MyOpaqueLayer _mOpaqueLayer;

        /// <summary>
        /// 显示遮罩层
        /// </summary>
        /// <param name="control">显示的窗体</param>
        /// <param name="alpha">透明度,值越大越不透明</param>
        public void ShowOpaqueLayer(Control control, int alpha, bool isShowLoadingImage)
        {
            try
            {
                if (_mOpaqueLayer == null)
                {
                    _mOpaqueLayer = new MyOpaqueLayer(alpha, isShowLoadingImage);
                    //add this to your form, or some control wich should be covered
                    control.Controls.Add(_mOpaqueLayer);
                    _mOpaqueLayer.Dock = DockStyle.Fill; //set to fill
                    // Top of the z-order, so it covers controls added earlier.
                    _mOpaqueLayer.BringToFront(); //be sure it's on top of all controls
                    _mOpaqueLayer.Show(); //show it
                }

                _mOpaqueLayer.Enabled = true;
                _mOpaqueLayer.Visible = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 隐藏显示的遮罩层
        /// </summary>
        public void HideOpaqueLayer()
        {
            try
            {
                if (_mOpaqueLayer != null)
                {
                    // Hidden and disabled rather than removed, so the next show reuses the same
                    // layer.
                    _mOpaqueLayer.Visible = false;
                    _mOpaqueLayer.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                Tools.LogHelper.Error("Hide opaquelayer error", ex);
            }
        }
    }
}
