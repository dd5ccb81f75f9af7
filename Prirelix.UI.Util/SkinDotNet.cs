/*
 * Skins a form's window through the given ActiveSkin control, then skins each direct child control
 * by its runtime type name.
 */
using System;
using System.Windows.Forms;

namespace Prirelix.UI.Util
{
    public class SkinDotNet
    {
        public static void ApplySkin(AxACTIVESKINLib.AxSkin skn, Form frm)
        {
            skn.ApplySkin((int)frm.Handle);
            for (int i = 0;i<frm.Controls.Count;i++)
            {
                // Any exception from one child is discarded, so the loop still reaches the
                // remaining controls.
                try
                {
                    skn.ApplySkinByName((int)frm.Controls[i].Handle, frm.Controls[i].GetType().Name);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
