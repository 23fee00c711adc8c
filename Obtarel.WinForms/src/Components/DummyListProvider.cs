/*
 * Supplies an always-empty file list; GetFileList yields no items and never returns null.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.WinForms.Components;

public class DummyListProvider : IFileListProvider
{
	public IEnumerable<string> GetFileList()
	{
		yield break;
	}

	public event EventHandler FileListChanged;

	protected void OnFileListChanged()
	{
		this.FileListChanged?.Invoke(this, EventArgs.Empty);
	}
}
