// Stand-in for the third-party skin ActiveX control (AxACTIVESKINLib.AxSkin), which cannot be had
// on this machine. It is a plain, invisible control with the members the forms and SkinDotNet call;
// it draws no skin, so the forms keep their ordinary look.
using System.ComponentModel;
using System.Windows.Forms;

namespace AxACTIVESKINLib
{
    public class AxSkin : Control, ISupportInitialize
    {
        public AxSkin()
        {
            Visible = false;
        }

        /// <summary>The control's saved state from the form's resources; null when none is stored.</summary>
        public AxHost.State OcxState { get; set; }

        public void BeginInit() { }

        public void EndInit() { }

        /// <summary>Would skin the window hWnd; the stand-in leaves it as it is.</summary>
        public void ApplySkin(int hWnd) { }

        /// <summary>Would skin the window hWnd as the named kind of control; the stand-in leaves it as it is.</summary>
        public void ApplySkinByName(int hWnd, string strName) { }
    }
}
