/*
 * Strongly typed access to Resource.resx.
 */
using System.Drawing;
using System.Resources;

namespace Obtarel.WinForms
{
	internal static class Resource
	{
		private static ResourceManager _resourceManager;

		internal static ResourceManager ResourceManager =>
			_resourceManager ?? (_resourceManager = new ResourceManager("Obtarel.WinForms.Resource", typeof(Resource).Assembly));

		internal static Bitmap Delete_48 => (Bitmap)ResourceManager.GetObject("Delete_48");
	}
}
