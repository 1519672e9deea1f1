using System.Drawing;

/// <summary>
/// Stand-in for the forms' background art, which is missing: each image is a blank placeholder.
/// </summary>
internal static class ImageResources
{
	public static Image Beldetro_beldetroOnline_desktop
	{
		get { return Blank(); }
	}

	public static Image GetDialogBackdrop()
	{
		return Blank();
	}

	public static Image GetLicenseViewBackdrop()
	{
		return Blank();
	}

	public static Image GetLoginBackdrop()
	{
		return Blank();
	}

	public static Image GetBackdrop()
	{
		return Blank();
	}

	public static Image GetLicenseBackdrop()
	{
		return Blank();
	}

	private static Image Blank()
	{
		return new Bitmap(1, 1);
	}
}
