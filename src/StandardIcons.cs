/*
 * Supplies small images for a Windows Forms user interface from .ico files embedded in the same
 * assembly. LoadIcon is the single decoding step: it opens a manifest resource, turns it into an
 * Image and tries to make it transparent. GetImageList runs it once per icon to fill a shared 16
 * by 16, 32-bit ImageList. LoadIconByID reads that list by EImages value, so the enum's order and
 * the order of the Add calls must stay aligned. LoadIconByName skips the list and loads one
 * resource directly.
 */
using System;

namespace TaldaRio
{
	public class StandardIcons
	{
		/// <summary>
		/// Each value is a position in the list GetImageList builds, counted from Chart at zero,
		/// not a resource name: AddSchedule is 53 and shows clock.ico, and Color is 34 and shows
		/// color_wheel.ico.
		/// </summary>
		public enum EImages
		{
			Chart = 0,
			DataTable,
			OpenFile,
			SaveFile,
			DataTable2,
			CircleArrow,
			LeftArrow,
			RightArrow,
			Output,
			Toolbox,
			ZoomIn,
			ZoomOut,
			NewFile,
			Cut,
			Copy,
			Paste,
			Undo,
			Redo,
			Play,
			Help,
			Overview,
			Properties,
			Delete,
			Print,
			BlueCheck,
			GreenCheck,
			Composer,
			Wizard,
			WizardClear,
			Add,
			Arrow_Down,
			Arrow_Up,
			Picture,
			Font,
			Color,
			AlignLeft,
			AlignCenter,
			AlignRight,
			FillColor,
			Stop,
			Server,
			User,
			WorldLink,
			Arrow_Out,
			Point,
			Line,
			Polygon,
			Layers,
			Locked,
			Pictures,
			Brackets,
			Braces,
			Key,
			AddSchedule,
			Info,
			Warning,
			ConvError,
			Error,
			Home,
			Refresh,
			EditPencil,
			Clear
		};

		/// <summary>
		/// Null until the first GetImageList call, then the one static list every caller receives.
		/// </summary>
		static private System.Windows.Forms.ImageList m_imageList;

		/// <summary>
		/// The name must be the full manifest resource name, including the namespace prefix and the
		/// .ico extension.
		/// </summary>
		private static System.Drawing.Image LoadIcon(string strIcon)
		{
			System.IO.Stream stream = typeof(StandardIcons).Assembly.GetManifestResourceStream(strIcon);
			System.Drawing.Image retval = System.Drawing.Image.FromStream(stream);
			
			// Only a Bitmap can be made transparent; a failed cast or MakeTransparent call is
			// swallowed and the image is returned as decoded.
			try
			{
				System.Drawing.Bitmap bmp =  (System.Drawing.Bitmap) retval;
				
				bmp.MakeTransparent();
			}
			catch (System.Exception) {}
			return retval;
		}

		/// <summary>
		/// The name is the resource file name without its extension and is case sensitive, for
		/// example "Chart" loads "TaldaRio.StandardIcons.Chart.ico". This returns a fresh
		/// image on each call and does not use the cached list.
		/// </summary>
		public static System.Drawing.Image LoadIconByName (string strName)
		{
			try
			{
				return LoadIcon("TaldaRio.StandardIcons."+strName+".ico");
			}
			catch (System.Exception ex)
			{
				// Any loading failure, such as a name with no matching resource, is rethrown with
				// the requested name and the original exception as its inner exception.
				throw new System.Exception(strName + " is not a valid TaldaRio.Icons.StandardIcon", ex);
			}
		}

		public static System.Windows.Forms.ImageList GetImageList()
		{
			// The list is filled only once, so changes a caller makes to it are seen by every
			// later caller and by LoadIconByID.
			if (m_imageList == null)
			{
				m_imageList = new System.Windows.Forms.ImageList();
				// Every added icon is fitted to 16 by 16 pixels at 32-bit depth.
				m_imageList.ImageSize = new System.Drawing.Size(16, 16);
				m_imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
				m_imageList.TransparentColor = System.Drawing.Color.Transparent;
				// The index of each image is its place in this run of Add calls, so Chart is 0 and
				// Print, the 24th call, is 23.
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Chart.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.DataTable.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.OpenFile.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.SaveFile.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.DataTable2.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.CircleArrow.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.LeftArrow.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.RightArrow.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Output.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Toolbox.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.ZoomIn.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.ZoomOut.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.NewFile.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Cut.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Copy.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Paste.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Undo.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Redo.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Play.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Help.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Overview.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Properties.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Delete.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Print.ico"));

				// From here on, resource names differ in case and wording from the enum, for
				// example bluecheck for BlueCheck; manifest resource lookup is case sensitive, so
				// each string must match the embedded name exactly.
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.bluecheck.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.GreenCheck.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Composer.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Wizard.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.WizardClear.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Add.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.arrow_down.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.arrow_up.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.picture.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.font.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.color_wheel.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.text_align_left.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.text_align_center.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.text_align_right.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.paintcan.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.stop.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Server.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.User.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.world_link.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.arrow_out.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.point.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.line.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.poly.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.layers.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.lock.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.pictures.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.brackets.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.braces.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.key.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.clock.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Info.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Warning.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.ConvError.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Error.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Home.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Refresh.ico"));
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Edit_Pencil.ico"));
				// Clear is index 61, the last; adding an icon means adding its enum value and its
				// Add call at the same position in both lists.
				m_imageList.Images.Add(LoadIcon("TaldaRio.StandardIcons.Clear.ico"));
			}
			return m_imageList;
		}
		

		/// <summary>
		/// The first call builds the whole list, loading all 62 icons, before the cast enum value
		/// is used as the index.
		/// </summary>
		public static System.Drawing.Image LoadIconByID (EImages eIcon)
		{
			return StandardIcons.GetImageList().Images[(int)eIcon];
		}
	}
}
