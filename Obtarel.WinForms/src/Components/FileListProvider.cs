/*
 * Hands back the file-name sequence given at construction; Empty exposes one shared always-empty
 * provider.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.WinForms.Components;

public class FileListProvider : IFileListProvider
{
	private readonly static DummyListProvider _empty = new DummyListProvider();

	private IEnumerable<string> _fileList;

	public static DummyListProvider Empty => _empty;

	public IEnumerable<string> GetFileList()
	{
		// Returns the stored sequence itself, so a null given to the constructor comes back null.
		return _fileList;
	}

	public event EventHandler FileListChanged;

	protected void OnFileListChanged()
	{
		this.FileListChanged?.Invoke(this, EventArgs.Empty);
	}

	public FileListProvider(IEnumerable<string> fileList)
	{
		_fileList = fileList;
	}
}
