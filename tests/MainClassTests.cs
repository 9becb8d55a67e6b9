/*
 * Tests the MPSkinFlipper command line end to end. Each test builds a skin folder under a temp
 * root, writes window XML with Skin and Control, calls Main through Run with a message level
 * letter and a file or folder, then reads the results back with Value. xUnit creates a new
 * instance for every test, so each test gets its own root, which Dispose deletes recursively
 * afterward. Every expected position is worked out from the screen width of 720 in references.xml.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;
using Xunit;
namespace MPSkinFlipper.Tests
{
	/// <summary>
	/// Runs MainClass.Main as a user would, on skin folders written to a temp directory. Console
	/// and msglevel are static, so all tests stay in this one class and don't run in parallel.
	/// </summary>
	public class MainClassTests : IDisposable
	{
		/// <summary>
		/// The Guid keeps the roots of separate instances and runs apart, so a leftover folder
		/// cannot change a result.
		/// </summary>
		string root = Path.Combine(Path.GetTempPath(), "MPSkinFlipperTests", Guid.NewGuid().ToString());

		public MainClassTests()
		{
			Directory.CreateDirectory(root);
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		/// <summary>
		/// Writes references.xml (screen width 720) and media/logo.png (64 pixels wide) to a new
		/// skin folder.
		/// </summary>
		string SkinDir(string name)
		{
			string dir = Path.Combine(root, name);
			Directory.CreateDirectory(Path.Combine(dir, "media"));
			File.WriteAllText(Path.Combine(dir, "references.xml"),
				"<controls><skin><width>720</width></skin>" +
				"<control><type>button</type><width>130</width></control>" +
				"<control><type>checkmark</type><width>40</width></control></controls>");
			using (Bitmap logo = new Bitmap(64, 8))
				logo.Save(Path.Combine(dir, "media", "logo.png"), ImageFormat.Png);
			return dir;
		}

		/// <summary>
		/// The define maps #logo to logo.png, so an image control can name its texture indirectly.
		/// </summary>
		static string Skin(string dir, string name, string controls)
		{
			string filename = Path.Combine(dir, name);
			File.WriteAllText(filename, "<window><define>#logo:logo.png</define><controls>" + controls + "</controls></window>");
			return filename;
		}

		static string Control(string desc, string type, string tags)
		{
			// Every control gets id 1, so tests find controls by description, never by id.
			return "<control><description>" + desc + "</description><type>" + type + "</type><id>1</id>" + tags + "</control>";
		}

		static string Value(string filename, string desc, string tag)
		{
			XmlDocument xmldoc = new XmlDocument();
			xmldoc.Load(filename);
			// The leading // also matches controls nested inside a group; the result is null when
			// the control has no such child tag.
			XmlNode xmlnode = xmldoc.SelectSingleNode("//control[description=\"" + desc + "\"]/" + tag);
			return xmlnode == null ? null : xmlnode.InnerText;
		}

		static string Run(params string[] args)
		{
			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			Console.SetOut(output);
			try
			{
				MainClass.Main(args);
			}
			finally
			{
				// Restoring in finally keeps a throwing Main from leaving Console redirected for
				// the next test.
				Console.SetOut(console);
			}
			return output.ToString();
		}

		[Fact]
		public void NoArgumentsPrintsUsage()
		{
			Assert.Equal("Usage: MPSkinFlipper.exe [I|W|E] <MPSkinFile.xml>" + Environment.NewLine +
			             "       MPSkinFlipper.exe [I|W|E] <MPSkinDir>" + Environment.NewLine, Run());
		}

		[Fact]
		public void FlipsSkinFile()
		{
			string filename = Skin(SkinDir("skin"), "Home.xml",
				Control("label", "label", "<posX>100</posX>") +
				Control("fade", "fadelabel", "<posX>50</posX><align>right</align>") +
				Control("button", "button", "<posX>100</posX><textalign>left</textalign>") +
				Control("emptyalign", "label", "<posX>100</posX><align/>") +
				Control("emptytextalign", "button", "<posX>100</posX><textalign></textalign>") +
				Control("logo", "image", "<posX>10</posX><texture>#logo</texture>") +
				"<control><description>group</description><type>group</type><posX>20</posX>" +
				Control("child", "button", "<posX>30</posX><width>200</width>") +
				Control("childlabel", "label", "<posX>40</posX>") + "</control>" +
				Control("check", "checkmark", "<posX>100</posX>"));
			// Expected values: label 720-100=620; fade 720-50=670; button 720-100-130 (button
			// width from references)=490; logo 720-10-64 (PNG width)=646; check 720-100-40=580.
			Run("W", filename);
			Assert.Equal("right", Value(filename, "label", "align"));
			Assert.Equal("620", Value(filename, "label", "posX"));
			Assert.Equal("left", Value(filename, "fade", "align"));
			Assert.Equal("670", Value(filename, "fade", "posX"));
			Assert.Equal("right", Value(filename, "button", "textalign"));
			Assert.Equal("490", Value(filename, "button", "posX"));
			// An empty align or textalign ends up as right, just like an explicit left.
			Assert.Equal("right", Value(filename, "emptyalign", "align"));
			Assert.Equal("right", Value(filename, "emptytextalign", "textalign"));
			Assert.Equal("646", Value(filename, "logo", "posX"));
			// The children are flipped against the full 720 (720-30-200=490, 720-40=680), not
			// against the group.
			Assert.Equal("490", Value(filename, "child", "posX"));
			Assert.Equal("680", Value(filename, "childlabel", "posX"));
			// The expected 500 equals 720-20-200, the child button's width.
			Assert.Equal("500", Value(filename, "group", "posX"));
			Assert.Equal("580", Value(filename, "check", "posX"));
		}

		[Fact]
		public void FlipsSkinFolder()
		{
			string dir = SkinDir("skin");
			string home = Skin(dir, "Home.xml", Control("label", "label", "<posX>100</posX>"));
			string music = Skin(dir, "Music.xml", Control("label", "label", "<posX>200</posX>"));
			// Only the .xml files are flipped (Home 620, Music 720-200=520); Notes.txt keeps 300.
			string other = Skin(dir, "Notes.txt", Control("label", "label", "<posX>300</posX>"));
			Run("W", dir);
			Assert.Equal("620", Value(home, "label", "posX"));
			Assert.Equal("520", Value(music, "label", "posX"));
			Assert.Equal("300", Value(other, "label", "posX"));
		}

		[Fact]
		public void MessageLevelChoosesLines()
		{
			string dir = SkinDir("skin");
			string filename = Skin(dir, "Home.xml", Control("label", "label", "<posX>100</posX>"));
			string output = Run("E", filename);
			Assert.DoesNotContain("INFO: ", output);
			Assert.DoesNotContain("WARNING: ", output);
			Assert.Contains("Saving " + filename, output);
			// The E run has already flipped and saved Home.xml, so it is written again before the
			// W run starts from posX 100.
			Skin(dir, "Home.xml", Control("label", "label", "<posX>100</posX>"));
			output = Run("W", filename);
			Assert.DoesNotContain("INFO: ", output);
			Assert.Contains("WARNING: ", output);
			Assert.Contains("Saving " + filename, output);
			output = Run("I", filename);
			Assert.Contains("INFO: Flipping " + filename, output);
			Assert.Contains("Saving " + filename, output);
		}

		[Fact]
		public void ErrorsLeaveSkinUnchanged()
		{
			// A path that does not exist produces an error line and no exception.
			Assert.StartsWith("ERROR: ", Run("E", Path.Combine(root, "missing.xml")));

			string dir = Path.Combine(root, "noreferences");
			Directory.CreateDirectory(dir);
			string filename = Skin(dir, "Home.xml", Control("label", "label", "<posX>100</posX>"));
			string text = File.ReadAllText(filename);
			// references.xml is looked for beside the skin file, and when it is missing the skin
			// is left byte for byte unchanged.
			Assert.Equal("ERROR: Cannot open " + Path.Combine(dir, "references.xml") + Environment.NewLine, Run("E", filename));
			Assert.Equal(text, File.ReadAllText(filename));

			filename = Path.Combine(SkinDir("skin"), "Broken.xml");
			File.WriteAllText(filename, "not xml");
			// A skin that is not valid XML reports the skin's own path and is not rewritten.
			Assert.Equal("ERROR: Cannot open " + filename + Environment.NewLine, Run("E", filename));
			Assert.Equal("not xml", File.ReadAllText(filename));
		}

		[Fact]
		public void LeavesWhatCannotBeFlipped()
		{
			string filename = Skin(SkinDir("skin"), "Home.xml",
				Control("center", "label", "<posX>100</posX><align>center</align>") +
				Control("noposx", "label", "<align>left</align>") +
				Control("missing", "image", "<posX>10</posX><texture>missing.png</texture>") +
				Control("notexture", "image", "<posX>10</posX>"));
			Run("W", filename);
			Assert.Equal("center", Value(filename, "center", "align"));
			// Center alignment is kept, but posX is still mirrored (720-100=620).
			Assert.Equal("620", Value(filename, "center", "posX"));
			// Without posX the control is left alone, align included.
			Assert.Equal("left", Value(filename, "noposx", "align"));
			// An unreadable or absent texture leaves posX as it was, because the image width
			// cannot be known.
			Assert.Equal("10", Value(filename, "missing", "posX"));
			Assert.Equal("10", Value(filename, "notexture", "posX"));
		}
	}
}
