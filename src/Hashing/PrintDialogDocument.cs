using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Widgets;

namespace Hashing;

/// <summary>
/// The document that prints the current image, with the scale it is printed at:
/// 1 the actual size (or any factor of it), 0 fit to the page, -1 fill the page.
/// </summary>
public class PrintDialogDocument : PrintDocument
{
    private float scale = 1f;
    private EventHandler scaleChanged;

    public static bool GetHasPrinters() => PrinterSettings.InstalledPrinters.Count > 0;

    public float GetScale() => scale;

    public void SetScale(float value)
    {
        scale = value;
        scaleChanged?.Invoke(this, EventArgs.Empty);
    }

    public void AddScaleChanged(EventHandler handler) => scaleChanged += handler;

    /// <summary>
    /// The driver name of the selected printer, or null when there is none.
    /// </summary>
    public string GetDriverName()
    {
        if (!GetHasPrinters() || !PrinterNative.OpenPrinter(PrinterSettings.PrinterName, out IntPtr printer, IntPtr.Zero))
            return null;
        try
        {
            PrinterNative.GetPrinter(printer, 2, IntPtr.Zero, 0, out int needed);
            if (needed <= 0)
                return null;
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!PrinterNative.GetPrinter(printer, 2, buffer, needed, out needed))
                    return null;
                return ((PrinterNative.PrinterInfo)Marshal.PtrToStructure(buffer, typeof(PrinterNative.PrinterInfo))).DriverName;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            PrinterNative.ClosePrinter(printer);
        }
    }

    public DialogResult ShowPrintDialog(IWin32Window owner)
    {
        using PrintDialog dialog = new() { Document = this, UseEXDialog = true, AllowSomePages = false };
        return dialog.ShowDialog(owner);
    }
}
