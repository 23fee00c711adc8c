/*
 * Rich text box that, outside the designer, creates its window with the RichEdit50W class from
 * MsftEdit.dll instead of the base class's default. The change happens in CreateParams, which is
 * read when the window handle is created. If the library fails to load, the control falls back to
 * the inherited parameters.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Obtarel.WinForms.Extensions;

namespace Obtarel.WinForms.Controls
{
    public class RichTextBoxFast : RichTextBox
    {
        protected override CreateParams CreateParams
        {
            get
            {
                // The base parameters are changed in place and returned, and they are left
                // untouched in design mode.
                var oldParams = base.CreateParams;
                if (!this.IsInDesignMode())
                {
                    try
                    {
                        // Loading the module registers the RichEdit50W window class, so it must
                        // happen before that class name is used to create the window. The returned
                        // handle is not kept, so the module stays loaded.
                        Win32.LoadLibrary("MsftEdit.dll");
                        // Reached only when the load succeeded, because a failure throws before
                        // this line and the catch keeps the base class name.
                        oldParams.ClassName = "RichEdit50W";
                    }
                    catch
                    {
                        // ignored
                    }
                }
                return oldParams;
            }
        }

        /// <summary>Win32' <code><B>kernel32.dll</B></code></summary>
        private class Win32
        {
            /// <summary>Loads the specified module into the address space of the
            /// calling process. The specified module may cause other modules to be loaded.
            /// If the function fails, the return value is Null.To get extended error information, call GetLastError.
            /// </summary>
            /// <param name="s_File">
            /// [in] Pointer to a null-terminated string that specifies the name of the module to load.
            /// This name is not related to the name stored in a library module itself, as specified by the
            /// LIBRARY keyword in the module-definition (.def) file.</param>
            /// <returns>If the function succeeds, the return value is a handle to the module.</returns>
            [DllImport("kernel32.dll"
                , CharSet = CharSet.Unicode
                , SetLastError = true)] private static extern IntPtr LoadLibraryW([MarshalAs(UnmanagedType.LPWStr)] string s_File);

            /// <summary>Loads the specified module into the address space of the
            /// calling process. The specified module may cause other modules to be loaded.</summary>
            /// <param name="s_File">[in] Pointer to a null-terminated string that specifies the name of the module to load.
            /// This name is not related to the name stored in a library module itself, as specified by the
            /// LIBRARY keyword in the module-definition (.def) file.</param>
            /// <returns>If the function succeeds, the return value is a handle to the module.</returns>
            /// <exception cref="Win32Exception">If the function fails this will be thrown.</exception>
            public static IntPtr LoadLibrary(string s_File)
            {
                // A zero handle means failure. The error code is read right away through
                // GetLastWin32Error, which relies on SetLastError being set on the import.
                var ptr = LoadLibraryW(s_File); if (ptr != IntPtr.Zero) return ptr; throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
