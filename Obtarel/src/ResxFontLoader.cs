/*
 * Loads fonts that an assembly embeds as resources into a private font collection.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Obtarel
{
  public sealed class ResxFontLoader : IDisposable
  {
    // GDI+ reads a memory font from its buffer while the collection lives, so each buffer is kept until Dispose.
    private readonly List<IntPtr> _buffers = new List<IntPtr>();

    public PrivateFontCollection FontCollection { get; } = new PrivateFontCollection();

    public void RegisterFont(Assembly assembly, string resourceName)
    {
      byte[] data;
      using (var stream = assembly.GetManifestResourceStream(resourceName))
      {
        if (stream == null) throw new FileNotFoundException("Embedded font not found", resourceName);
        data = new byte[stream.Length];
        stream.Read(data, 0, data.Length);
      }
      var memory = Marshal.AllocCoTaskMem(data.Length);
      _buffers.Add(memory);
      Marshal.Copy(data, 0, memory, data.Length);
      FontCollection.AddMemoryFont(memory, data.Length);
    }

    public void Dispose()
    {
      FontCollection.Dispose();
      _buffers.ForEach(Marshal.FreeCoTaskMem);
      _buffers.Clear();
    }
  }
}
