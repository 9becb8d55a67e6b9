/*
 * Mirrors skin XML files horizontally, in place: each control's x position is reflected across the
 * screen width, and left/right alignments are swapped. Main takes a file or a directory of .xml
 * files and calls flip for each file. flip loads the skin plus references.xml from the same
 * directory, which supplies the screen width and per-type default widths, and hands each top-level
 * control to flipnode. flipnode gets a control's width from its own width element, the defaults
 * document, an image file's pixel width or, for groups and facades, the widest child after
 * flipping those children recursively. All output goes through log, filtered by the shared static
 * msglevel that Main can set from the command line.
 */
using System;
using System.IO;
using System.Drawing;
using System.Xml;
namespace MPSkinFlipper
{
	class MainClass
	{
		/// <summary>
		/// Absolute XPath paths: the first is run against the skin, the second against
		/// references.xml to read the screen width.
		/// </summary>
		public static string CONTROL_TAG = "//controls/control";
		public static string DEFAULT_WIDTH_TAG = "/controls/skin/width";

		/// <summary>
		/// Relative name used to select the direct child control elements of a group or facade.
		/// </summary>
		public static string RELATIVE_CONTROL_TAG = "control";
		public static string GROUP = "group";
		public static string FACADE = "facadeview";
			
		public static string ID_TAG = "id";
		public static string TYPE_TAG = "type";
		public static string IMAGE = "image";
		public static string IMAGE_FILE_TAG = "texture";
		
		/// <summary>
		/// Types whose alignment gets swapped: label types use align, the rest use textalign. Any
		/// type not listed here, including image, group and facade, only has its x position
		/// mirrored.
		/// </summary>
		public static string LABEL = "label";
		public static string FADE_LABEL = "fadelabel";
		public static string SCROLL_TEXT = "textboxscrollup";
		public static string TEXTBOX = "textbox";
		public static string UPDOWN_BUTTON = "updownbutton";
		public static string BUTTON = "button";
		public static string TOGGLE_BUTTON = "togglebutton";
		public static string SORT_BUTTON = "sortbutton";
		public static string LIST_CONTROL = "listcontrol";

		public static string POSX_TAG = "posX";
		public static string WIDTH_TAG = "width";
		public static string ALIGN_TAG = "align";
		public static string TEXT_ALIGN_TAG = "textalign";
		public static string DESC_TAG = "description";
		
		public static string ALIGN_LEFT = "left";
		public static string ALIGN_RIGHT = "right";		
		public static string MEDIA_FOLDER = "media";
		public static string DEFAULTS_FILE = "references.xml";
		
		/// <summary>
		/// A texture value starting with DEFINE_CHAR is looked up among the window's define
		/// elements, where DEFINE_SEP_CHAR splits the define's name from its value.
		/// </summary>
		public static string DEFINE_CHAR = "#";
		public static string DEFINE_SEP_CHAR = ":";
		
		/// <summary>
		/// Shared verbosity threshold read by log; Main overwrites it with the first argument when
		/// two or more arguments are given.
		/// </summary>
		public static string msglevel = "W";
				
		/// <summary>
		/// "O" always prints. With msglevel "I" everything prints, with "W" only W and E, and with
		/// "E" only E. An unknown level string becomes the prefix verbatim and prints only under
		/// "I". An unrecognised msglevel lets only "O" messages through.
		/// </summary>
		public static void log(string level, string str)
		{
			string outstring=""; 
			string outlevel="";
			switch (level)
			{
			case "O":
				outlevel = "";
				break;
			case "I":
				outlevel = "INFO: ";
				break;
			case "W":
				outlevel = "WARNING: ";
				break;
			case "E":
				outlevel = "ERROR: ";
				break;
			default:
				outlevel = level;
				break;
			}
			outstring += outlevel;
			outstring += str;
			if ( ((msglevel == "E") && (level == "E")) || 
			     ((msglevel == "W") && ((level =="E") || (level == "W"))) || 
			     ((msglevel == "I") || (level == "O")) )
				Console.WriteLine(outstring);
			
		}
		
		/// <summary>
		/// With two or more arguments the first is the log level and the second the path; any
		/// further arguments are ignored. A nonexistent path makes File.GetAttributes throw, which
		/// is reported as an error message instead of ending the program.
		/// </summary>
		public static void Main (string[] args)
		{
			if (args.Length == 0 )
			{
				log("O", "Usage: MPSkinFlipper.exe [I|W|E] <MPSkinFile.xml>");
				log("O", "       MPSkinFlipper.exe [I|W|E] <MPSkinDir>");
				return;
			}
			string directoryname;
			if (args.Length >=2)
			{
					msglevel = args[0];
					directoryname = args[1];
			}
			else
				directoryname = args[0];
			try
			{
				if ((File.GetAttributes(directoryname) & FileAttributes.Directory) == FileAttributes.Directory)
				{
					// Only files directly inside the directory are listed, not those in
					// subdirectories; each one whose name ends in .xml is flipped in turn.
					string[] filearray = Directory.GetFiles(directoryname);
					foreach (string filename in filearray)
					{
						if (filename.EndsWith(".xml"))
						{
							log("I", "Flipping "+filename+"...");
							flip(filename);
						}
					} 
				}
				else
				{
					log("I", "Flipping "+directoryname+"...");
					flip(directoryname);
				}
			}
			catch (Exception e)
			{
				log("E", e.Message);
			}
		} 
		
		/// <summary>
		/// Finds the first control in references.xml whose type child equals nodeType and parses
		/// its width. A missing entry, a missing width or an unparsable number all fall into the
		/// catch and give 0, so a caller cannot tell "no default" from a default of zero.
		/// </summary>
		public static int GetDefaultWidth(XmlDocument xmldefaultdoc, string nodeType)
		{
			int retvalue;
			XmlNode xmldefaultnode = xmldefaultdoc.SelectSingleNode("controls/control[type=\""+nodeType+"\"]");
			try
			{
				retvalue =  int.Parse(xmldefaultnode.SelectSingleNode(WIDTH_TAG).FirstChild.Value);
				log("I", "default found : " + retvalue.ToString());
			}
			catch (Exception)
			{
				retvalue = 0;
			}
			return retvalue; 
		} 

		/// <summary>
		/// Matching is by prefix, so the first define in document order whose text begins with
		/// value wins, and everything after its first ":" is returned. For example, asking for
		/// "#bg" against "#bg:back.png" yields "back.png", and a define with no ":" yields "". When
		/// nothing matches, the thrown exception lands in the catch, which warns and returns value
		/// unchanged.
		/// </summary>
		public static string GetDefinedValue(XmlDocument xmldoc, string value)
		{
			try
			{
				string defineexpression = "/window/define" + "[starts-with(text(),\""+value+"\")]";
				XmlNode defineNode = xmldoc.SelectSingleNode(defineexpression);
				
				if (defineNode != null)
				{
					string defineStr = defineNode.FirstChild.Value;
					string retvalue;
					int sepIndex = defineStr.IndexOf(DEFINE_SEP_CHAR);
					if (sepIndex >= 0)
					    retvalue = defineStr.Substring(sepIndex+1);
					else
						retvalue = "";
					return retvalue;
				}
				throw new Exception();

			}
			catch (Exception)
			{
				log("W", "Cannot find define value for " + value);
				return value;
			}		
			
		}
		
		public static void flipnode(XmlDocument xmldoc, XmlNode xmlnode, string refdir, int screenwidth, XmlDocument xmldefaultdoc)
		{
			// Defaults for missing elements. Type and id share one try, so a missing type also
			// leaves Id at -1, while a found type survives a bad id.
			int Id = -1;
			string nodeType = "";
			string nodeDesc = "";
			int posX = 0;
			int nodeWidth = 0;
			string align = ALIGN_LEFT;
			int groupWidth = 0;
			
			try
			{
				nodeType = xmlnode.SelectSingleNode(TYPE_TAG).FirstChild.Value;
				Id = int.Parse(xmlnode.SelectSingleNode(ID_TAG).FirstChild.Value);
			}
			catch (Exception)
			{
				log("W", "Cannot get id/type for node");
			}
			try
			{
				nodeDesc = xmlnode.SelectSingleNode(DESC_TAG).FirstChild.Value;
			}
			catch (Exception)
			{
				log("W", "Cannot get description for node");
			}
			if ( (nodeType == GROUP) || (nodeType == FACADE) )
			{
				log("I", "Found Group/Facade.");
				XmlNodeList xmlnodes = xmlnode.SelectNodes(RELATIVE_CONTROL_TAG);
				if (xmlnodes.Count == 0)
				{
					log("W", "Group/Facade without control elements. nothing to do.");
				}
				else
				{
					int childWidth;
					log("I", "Group/Facade has " + xmlnodes.Count.ToString() + " control elements.");
					foreach (XmlNode curnode in xmlnodes)
					{
						flipnode(xmldoc, curnode, refdir, screenwidth, xmldefaultdoc);
						// The child's width for the group's extent is its own width, else the
						// default for its type, else 0, so image children lacking a width element
						// are not measured from their file. The widest child wins: children 100
						// and 250 wide give 250.
						try
						{
							childWidth = int.Parse(curnode.SelectSingleNode(WIDTH_TAG).FirstChild.Value);
						}
						catch (Exception)
						{
							try
							{
								childWidth = GetDefaultWidth(xmldefaultdoc, curnode.SelectSingleNode(TYPE_TAG).FirstChild.Value);
							}
							catch (Exception)
							{
								childWidth = 0;
							}
						}
						if (childWidth > groupWidth)
						{
							groupWidth = childWidth;
						}
					}
				}
			}
			try
			{
				// A control without a parsable posX is left in place. For a group or facade this
				// return comes after its children were already flipped.
				posX = int.Parse(xmlnode.SelectSingleNode(POSX_TAG).FirstChild.Value);
			}
			catch (Exception)
			{
				log("I", "Control \"" + nodeDesc + "\" doesn't have an xpos value. skipping.");
				return;
			}

			log("I", "Checking node \"" + nodeDesc + "\" type:" + nodeType + " id:" + Id.ToString());
			
			// Only left and right are swapped, and any other alignment value is kept. Width is
			// taken as 0, so posX itself is reflected: screenwidth 720 and posX 100 give 620.
			if ( (nodeType == LABEL) || (nodeType == FADE_LABEL) )
			{
				log("I", "Found label. changing alignment.");
				try
				{
					align = xmlnode.SelectSingleNode(ALIGN_TAG).FirstChild.Value;
				}
				catch (Exception)
				{
					log("W", "label \"" + nodeDesc + "\" without alignment. adding default (left)");
					
					// An align element that exists but is empty has a null FirstChild, so the
					// catch runs for it too; that element is reused, and AppendChild then moves it
					// to the last child position.
					XmlNode alignElement = xmlnode.SelectSingleNode(ALIGN_TAG) ?? xmldoc.CreateElement(ALIGN_TAG);
					align = ALIGN_LEFT;
					XmlText alignNode = xmldoc.CreateTextNode(align);
					alignElement.AppendChild(alignNode);
					// The new or empty element is filled before the swap, so the lookup below finds it and a
					// label with no alignment ends up "right".
					xmlnode.AppendChild(alignElement);
				}
				string toAlign = align;
				if (align == ALIGN_LEFT)
					toAlign = ALIGN_RIGHT;
				else if (align == ALIGN_RIGHT)
					toAlign = ALIGN_LEFT;
				log("I", "node \"" + nodeDesc + "\" alignment was changed from " + align + " to " + toAlign);
				xmlnode.SelectSingleNode(ALIGN_TAG).FirstChild.Value = toAlign;
				nodeWidth = 0;
			}
			else if ( (nodeType == TEXTBOX) ||
			          (nodeType == SCROLL_TEXT) ||
			          (nodeType == BUTTON) ||
			          (nodeType == UPDOWN_BUTTON) ||
			          (nodeType == TOGGLE_BUTTON) ||
			          (nodeType == SORT_BUTTON) ||
			          (nodeType == LIST_CONTROL) )
			{
				log("I", "Found control with text alignment. changing alignment.");
				// Same swap as for labels, but on textalign. Unlike labels, these controls keep a
				// width, falling back to the default for their type, which is 0 when
				// references.xml has none.
				try
				{
					align = xmlnode.SelectSingleNode(TEXT_ALIGN_TAG).FirstChild.Value;
				}
				catch (Exception)
				{
					log("W", "control \"" + nodeDesc + "\" without alignment. adding default (left)");
					XmlNode alignElement = xmlnode.SelectSingleNode(TEXT_ALIGN_TAG) ?? xmldoc.CreateElement(TEXT_ALIGN_TAG);
					align = ALIGN_LEFT;
					XmlText alignNode = xmldoc.CreateTextNode(align);
					alignElement.AppendChild(alignNode);
					xmlnode.AppendChild(alignElement);
				}
				string toAlign = align;
				if (align == ALIGN_LEFT)
					toAlign = ALIGN_RIGHT;
				else if (align == ALIGN_RIGHT)
					toAlign = ALIGN_LEFT;
				log("I", "node \"" + nodeDesc + "\" alignment was changed from " + align + " to " + toAlign);
				xmlnode.SelectSingleNode(TEXT_ALIGN_TAG).FirstChild.Value = toAlign;
				try
				{
					nodeWidth = int.Parse(xmlnode.SelectSingleNode(WIDTH_TAG).FirstChild.Value);
				}
				catch (Exception)
				{
					log("I", "node \"" + nodeDesc + "\" doesn't have width. searching default.");
					nodeWidth = GetDefaultWidth(xmldefaultdoc, nodeType );
				}
			}
			else if (nodeType == IMAGE )
			{
				try
				{
					posX = int.Parse(xmlnode.SelectSingleNode(POSX_TAG).FirstChild.Value);
				}
				catch (Exception)
				{
					log("I", "Control \"" + nodeDesc + "\" doesn't have an xpos value. skipping.");
					return;
				}
				log("I", "Found image.");
				nodeWidth = 0;
				try
				{
					nodeWidth = int.Parse(xmlnode.SelectSingleNode(WIDTH_TAG).FirstChild.Value);
				}
				catch (Exception)
				{
					// Without a width element, the texture's pixel width is used; a "#" texture
					// name is first resolved through the window's defines.
					log("I", "width tag wasn't found, searching for image file.");
					string imageFileName = xmlnode.SelectSingleNode(IMAGE_FILE_TAG)?.FirstChild?.Value ?? "";
					if (imageFileName.StartsWith(DEFINE_CHAR))
					{
						imageFileName = GetDefinedValue(xmldoc, imageFileName);
					}
					try
					{
						// refdir either ends with the directory separator or is empty. When it is empty,
						// the media folder is looked up relative to the working directory.
						Image img = new Bitmap(refdir + MEDIA_FOLDER + Path.DirectorySeparatorChar + imageFileName);
						nodeWidth = img.Width;
						img.Dispose();
						log("I", "image width: " + nodeWidth.ToString());
					}
					catch (Exception)
					{
						// A missing or unreadable image leaves the node's posX unchanged.
						log("E", "Cannot find image \"" + imageFileName + "\". node cannot be flipped.");
						return;
					}
					
				}
			}
			else if ( (nodeType == GROUP) || (nodeType == FACADE) )
			{
				// groupWidth is the widest child computed above, or 0 when the container has no
				// child controls.
				nodeWidth = groupWidth;
			}
			else
			{
				// Any other type, including an empty type left by a missing type element, uses its
				// width element or else its type's default from references.xml, warning when
				// neither exists.
				try
				{
					nodeWidth = int.Parse(xmlnode.SelectSingleNode(WIDTH_TAG).FirstChild.Value);
				}
				catch (Exception)
				{
					log("I", "node \"" + nodeDesc + "\" doesn't have width. searching default.");
					XmlNode xmldefaultnode = xmldefaultdoc.SelectSingleNode("controls/control[type=\""+nodeType+"\"]");
					try
					{
						nodeWidth =  int.Parse(xmldefaultnode.SelectSingleNode(WIDTH_TAG).FirstChild.Value);
						log("I", "default found : " + nodeWidth.ToString());
					}
					catch (Exception)
					{
						log("W", "no default width found for \"" + nodeDesc + "\". assuming zero.");
						nodeWidth = 0;
					}
				}				
			}
			// Mirrors the control across the screen, so its right edge lands where its left edge
			// was. For example, screenwidth 720, posX 100 and nodeWidth 200 give 720 - 200 - 100 = 420.
			int toposx = screenwidth - nodeWidth - posX;
			log("I", "node \"" + nodeDesc + "\" x pos was changed from " + posX + " to " + toposx);
			// The result is not clamped, so a control extending past the mirrored edge gets a
			// negative posX, written back as text.
			xmlnode.SelectSingleNode(POSX_TAG).FirstChild.Value = toposx.ToString();
		}
		
		/// <summary>
		/// Processes one skin file end to end and overwrites it; a failure to load the skin or
		/// references.xml returns before anything is saved.
		/// </summary>
		public static void flip(string filename)
		{
			XmlDocument xmldoc = new XmlDocument();
			XmlDocument xmldefaultdoc = new XmlDocument();
			// A null resolver keeps Load from fetching external DTDs or entities for either
			// document.
			xmldoc.XmlResolver = null;
			xmldefaultdoc.XmlResolver = null;
			int screenwidth;
			string refdir="";
			try
			{
				xmldoc.Load(filename);
			}
			catch (Exception)
			{
				log("E", "Cannot open " + filename);
				return;
			}
			// refdir keeps the trailing directory separator so that file names can be appended
			// directly. A path with no directory separator gives "", and references.xml is then
			// read from the working directory.
			int refpos = filename.LastIndexOf(Path.DirectorySeparatorChar);
			if (refpos >= 0)
				refdir = filename.Substring(0, refpos+1 );
			try
			{
				xmldefaultdoc.Load(refdir + DEFAULTS_FILE);
				// references.xml must provide /controls/skin/width; without a parsable value the
				// skin is left untouched.
				screenwidth = int.Parse(xmldefaultdoc.SelectSingleNode(DEFAULT_WIDTH_TAG).FirstChild.Value);
				log("I", "Screen Width: " + screenwidth.ToString());
			}
			catch (Exception)
			{
				log("E", "Cannot open " + refdir + DEFAULTS_FILE );
				return;
			}
			
			log("I", "File opened. Searching for \"" + CONTROL_TAG + "\"");
			// This matches only control elements whose parent is a controls element. Controls
			// nested directly inside a group or facade control are reached only through recursion
			// in flipnode, so each is moved once.
			XmlNodeList xmlnodes = xmldoc.SelectNodes(CONTROL_TAG);
			if (xmlnodes.Count == 0) 
			{
				log("W", "The skin contains no control elements. nothing to do.");
				return; 
			}
			log("I", "Found " + xmlnodes.Count.ToString() + " control elements." );
			for (int i = 0; i < xmlnodes.Count; i++)
			{
				XmlNode xmlnode = xmlnodes[i];
				flipnode(xmldoc, xmlnode, refdir, screenwidth, xmldefaultdoc);
			}
			log("O", "Saving " + filename);
			// The file is saved once the loop finishes, whether or not every control could be
			// flipped.
			xmldoc.Save(filename); 
		}
	}
}
