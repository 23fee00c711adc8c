/*
 * Source of a list of file names that tells when the list changes.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.WinForms.Components
{
	public interface IFileListProvider
	{
		IEnumerable<string> GetFileList();
		event EventHandler FileListChanged;
	}
}
