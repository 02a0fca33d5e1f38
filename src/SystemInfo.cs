/*
 * Gathers a snapshot of the local Windows machine and turns it into an XML request document.
 * Collect sums fixed-drive space, reads Environment values and runs a chain of WMI queries,
 * filling the private fields, lists and nested Printer, Processor and VideoController records
 * while calling the caller's Tick callback to report progress. It also builds ComputerId by
 * hashing MAC addresses and account and machine details. XmlDoc then reads those values back
 * through the properties to build one SysInfoRequest element. Collect must run before XmlDoc, and
 * Survey and InternetSpeed must be assigned by the caller, or XmlDoc writes default values.
 * Dispose releases the searcher left in the shared field.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;

namespace weldavik.webupdate.client
{
	/// <summary>
	/// Holds one machine's collected data. Collect only adds to the totals and lists, so calling it
	/// twice on the same instance double-counts drive space and repeats list entries.
	/// </summary>
	class SystemInfo : IDisposable
	{
		/// <summary>
		/// Runs only when Dispose was never called. It passes false, so Dispose(bool) releases
		/// nothing here and the searcher is left for the garbage collector.
		/// </summary>
		~SystemInfo()
		{
			this.Dispose(false);
		}

		#region Public methods

		/// <summary>
		/// Under .NET Framework code access security, LinkDemand makes the immediate caller hold
		/// full trust, checked when the call is linked. Tick is invoked eight times and must not be
		/// null, since invoking a null delegate throws. No Tick follows the video-controller query,
		/// so that step reports no progress.
		/// </summary>
		[PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
		public void Collect(UpdateClient.ProgressBarTickDelegate Tick)
		{
			// Only Fixed drives are counted, so removable, network and optical drives add nothing.
			// With two fixed drives of 100 GB and 200 GB holding 40 GB and 60 GB free, freeSpace
			// becomes 100 GB and availableSpace becomes 300 GB.
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				if (drive.DriveType == DriveType.Fixed)
				{
					this.freeSpace += drive.TotalFreeSpace;
					// availableSpace sums TotalSize, so it holds total fixed capacity, not free
					// space.
					this.availableSpace += drive.TotalSize;
				}
			}
			Tick();
			// Version.ToString gives the dotted numeric version without the platform text that
			// OSVersion.ToString adds later in the ID.
			this.winVersion = Environment.OSVersion.Version.ToString();
			// The shared searcher field is reassigned for each query. Only the last searcher is
			// still referenced when Dispose runs.
			searcher = new ManagementObjectSearcher("select * from Win32_ComputerSystem");
			foreach (ManagementObject mo in searcher.Get())
			{
				// The loop overwrites on each result, so if WMI returns several instances the last
				// one wins. GetString turns a missing value into an empty string. The keyboard and
				// baseboard loops below follow the same last-wins rule.
				this.totalPhysicalMemory = this.GetString(mo.Properties["TotalPhysicalMemory"]);
			}
			Tick();
			searcher = new ManagementObjectSearcher("select * from Win32_BaseBoard");
			foreach (ManagementObject mo in searcher.Get())
			{
				this.baseBoardManufacturer = this.GetString(mo.Properties["Manufacturer"]);
			}
			Tick();
			searcher = new ManagementObjectSearcher("select * from Win32_CDROMDrive");
			foreach (ManagementObject mo in searcher.Get())
			{
				// Every CD-ROM drive is appended in WMI enumeration order; no drive leaves the
				// list empty.
				this.cdRoms.Add(this.GetString(mo.Properties["Name"]));
			}
			Tick();
			searcher = new ManagementObjectSearcher("select * from Win32_Keyboard");
			foreach (ManagementObject mo in searcher.Get())
			{
				this.keyboard = this.GetString(mo.Properties["Name"]);
			}
			Tick();
			searcher = new ManagementObjectSearcher("select * from Win32_PointingDevice");
			foreach (ManagementObject mo in searcher.Get())
			{
				this.pointingDevices.Add(this.GetString(mo.Properties["Name"]));
			}
			Tick();
			searcher = new ManagementObjectSearcher("select * from Win32_Printer");
			foreach (ManagementObject mo in searcher.Get())
			{
				// CapabilityDescriptions, PaperSizesSupported and PrinterPaperNames start as null
				// and stay null when WMI reports no value for that array.
				SystemInfo.Printer printer = new SystemInfo.Printer();
				printer.Name = this.GetString(mo.Properties["Name"]);

				// The array properties are cast directly, so each null check guards the cast and
				// the loop against an absent value.
				if (mo.Properties["CapabilityDescriptions"].Value != null)
				{
					foreach (String s in (string[])mo.Properties["CapabilityDescriptions"].Value)
					{
						// Concatenating to a null string treats it as empty, so the values {"A",
						// "B"} produce "A B " with a trailing space.
						printer.CapabilityDescriptions = printer.CapabilityDescriptions + s + " ";
					}
				}
				if (mo.Properties["PaperSizesSupported"].Value != null)
				{
                    // Paper sizes are ushort codes written as their decimal text, so {7, 9}
                    // becomes "7 9 ".
                    foreach (ushort s in (ushort[])mo.Properties["PaperSizesSupported"].Value)
					{
						printer.PaperSizesSupported = printer.PaperSizesSupported + s.ToString() + " ";
					}
				}
				if (mo.Properties["PrinterPaperNames"].Value != null)
				{
					foreach (String s in (string[])mo.Properties["PrinterPaperNames"].Value)
					{
						printer.PrinterPaperNames = printer.PrinterPaperNames + s + " ";
					}
				}
				this.printers.Add(printer);
			}
			Tick();
			searcher = new ManagementObjectSearcher("select * from Win32_Processor");
			foreach (ManagementObject mo in searcher.Get())
			{
				// Every Processor field comes from GetString, so absent WMI values become empty
				// strings rather than null.
				SystemInfo.Processor processor = new SystemInfo.Processor();
				processor.Name = this.GetString(mo.Properties["Name"]);
				processor.MaxClockSpeed = this.GetString(mo.Properties["MaxClockSpeed"]);
				processor.Manufacturer = this.GetString(mo.Properties["Manufacturer"]);
				processor.Description = this.GetString(mo.Properties["Description"]);
				processor.DataWidth = this.GetString(mo.Properties["DataWidth"]);
				processor.AddressWidth = this.GetString(mo.Properties["AddressWidth"]);
				this.processors.Add(processor);
			}
			// Create ComputerId
			string unhashedId = "";
			// Mac address
			searcher = new ManagementObjectSearcher("select * from Win32_NetworkAdapterConfiguration");
			// Every adapter configuration contributes its MACAddress, and adapters without one add
			// an empty string. The addresses are joined with no separator in WMI enumeration
			// order.
			foreach (ManagementObject mo in searcher.Get())
			{
				unhashedId += this.GetString(mo.Properties["MACAddress"]);
			}
			// Computer name and OS
			unhashedId += Environment.MachineName;
			// The parts are joined without separators in a fixed order: MACs, machine name, OS
			// version text, processor count, user domain and user name. Changing the order or any
			// part changes the resulting hash, and so the ComputerId. Because nothing separates
			// them, different splits of the same characters give the same ID.
			unhashedId += Environment.OSVersion.ToString();
			// Processor count
			unhashedId += Environment.ProcessorCount.ToString();
			// User domain
			unhashedId += Environment.UserDomainName;
			// User name 
			unhashedId += Environment.UserName;
			// Hash id
			this.ComputerId = this.ComputeHash(unhashedId);
			// This tick marks the end of the processor query together with the ComputerId step.
			Tick();

			// Every controller is read field by field into a VideoController. Because GetString is
			// used throughout, each field is a string even where WMI returns a number.
			searcher = new ManagementObjectSearcher("select * from Win32_VideoController");
			foreach (ManagementObject mo in searcher.Get())
			{
				SystemInfo.VideoController videoController = new SystemInfo.VideoController();
				videoController.AdapterCompatibility = this.GetString(mo.Properties["AdapterCompatibility"]);
				videoController.AdapterDACType = this.GetString(mo.Properties["AdapterDACType"]);
				videoController.AdapterRAM = this.GetString(mo.Properties["AdapterRAM"]);
				videoController.Availability = this.GetString(mo.Properties["Availability"]);
				videoController.CreationClassName = this.GetString(mo.Properties["CreationClassName"]);
				videoController.CurrentBitsPerPixel = this.GetString(mo.Properties["CurrentBitsPerPixel"]);
				// The value is read from the WMI property CurrentHorizontalResolution but stored
				// under the name CurrentHorizontalResoulution, which XmlDoc also uses as the
				// element name.
				videoController.CurrentHorizontalResoulution = this.GetString(mo.Properties["CurrentHorizontalResolution"]);
				videoController.CurrentNumberOfColors = this.GetString(mo.Properties["CurrentNumberOfColors"]);
				videoController.CurrentNumberOfColumns = this.GetString(mo.Properties["CurrentNumberOfColumns"]);
				videoController.CurrentNumberOfRows = this.GetString(mo.Properties["CurrentNumberOfRows"]);
				videoController.CurrentRefreshRate = this.GetString(mo.Properties["CurrentRefreshRate"]);
				videoController.CurrentScanMode = this.GetString(mo.Properties["CurrentScanMode"]);
				videoController.CurrentVerticalResolution = this.GetString(mo.Properties["CurrentVerticalResolution"]);
				videoController.Description = this.GetString(mo.Properties["Description"]);
				videoController.DriverVersion = this.GetString(mo.Properties["DriverVersion"]);
				videoController.InfFilename = this.GetString(mo.Properties["InfFilename"]);
				videoController.InfSection = this.GetString(mo.Properties["InfSection"]);
				videoController.InstalledDisplayDrivers = this.GetString(mo.Properties["InstalledDisplayDrivers"]);
				videoController.MaxRefreshRate = this.GetString(mo.Properties["MaxRefreshRate"]);
				videoController.MinRefreshRate = this.GetString(mo.Properties["MinRefreshRate"]);
				videoController.Name = this.GetString(mo.Properties["Name"]);
				videoController.NumberOfColorPlanes = this.GetString(mo.Properties["NumberOfColorPlanes"]);
				videoController.VideoArchitecture = this.GetString(mo.Properties["VideoArchitecture"]);
				videoController.VideoMemoryType = this.GetString(mo.Properties["VideoMemoryType"]);
				videoController.VideoModeDescription = this.GetString(mo.Properties["VideoModeDescription"]);
				videoController.VideoProcessor = this.GetString(mo.Properties["VideoProcessor"]);
				// This is the last step of Collect, and it is not followed by a Tick.
				this.videoControllers.Add(videoController);
			}
		}

		/// <summary>
		/// Hashes the UTF-8 bytes of the input with MD5 and returns the 16-byte digest as 32
		/// lowercase hex characters. Equal inputs always give equal output.
		/// </summary>
		private string ComputeHash(string inStr)
		{
			MD5CryptoServiceProvider m = new MD5CryptoServiceProvider();
			Byte[] a = Encoding.UTF8.GetBytes(inStr);
			a = m.ComputeHash(a);
			StringBuilder sb = new StringBuilder();
			foreach (Byte b in a)
			{
				// "x2" writes each byte as exactly two hex digits, so 0x0A becomes "0a" rather
				// than "a". This keeps the result at a fixed length of 32.
				sb.Append(b.ToString("x2").ToLower());
			}
			return sb.ToString();
		}

		/// <summary>
		/// Converts a WMI property value to text and never returns null, which lets callers assign
		/// the result without further checks.
		/// </summary>
		[PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
		private string GetString(PropertyData property)
		{
			// A null Value, meaning WMI reported no value, maps to the empty string.
			if (property.Value == null)
			{
				return "";
			}
			else
			{
				// Convert.ToString formats numeric values with the current culture, so numbers
				// such as TotalPhysicalMemory come out as plain decimal text.
				return Convert.ToString(property.Value);
			}
		}

		/// <summary>
		/// Builds a new document on each call from the current property values, so calling it
		/// before Collect yields empty lists, null strings and zero sizes. Children are appended in
		/// the order written here, so reordering the blocks reorders the output elements.
		/// </summary>
		public XmlDocument XmlDoc()
		{
			XmlDocument doc = new XmlDocument();
			// Creates the XML declaration and appends it before the root so that it comes first in
			// the document.
			XmlNode NewNode = doc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
			doc.AppendChild(NewNode);
			// SysInfoRequest
			XmlElement SysInfoRequestEL = doc.CreateElement("", "SysInfoRequest", "");
			// The root must be appended before the next lines, because doc.DocumentElement is null
			// until the document has a root element.
			doc.AppendChild(SysInfoRequestEL);
			XmlAttribute NewAtt = doc.CreateAttribute("xmlns");
			NewAtt.Value = "http://www.vendor.example/SysInfoRequest";
			doc.DocumentElement.SetAttributeNode(NewAtt);
			NewAtt = doc.CreateAttribute("xmlns:xsi");
			NewAtt.Value = "http://www.w3.org/2001/XMLSchema-instance";
			doc.DocumentElement.SetAttributeNode(NewAtt);
			// Creating the attribute with the xsi prefix and the XML Schema instance namespace URI
			// makes it the xsi:schemaLocation attribute declared just above.
			NewAtt = doc.CreateAttribute("xsi", "schemaLocation", "http://www.w3.org/2001/XMLSchema-instance");
			NewAtt.Value = "http://update.vendor.example/schemas/SysInfoRequest.xsd";
			doc.DocumentElement.SetAttributeNode(NewAtt);
			// ComputerId
			XmlElement HWId = doc.CreateElement("", "ComputerId", "");
			SysInfoRequestEL.AppendChild(HWId);
			// ComputerId is only set by Collect or by the public setter.
			XmlText HWIdValue = doc.CreateTextNode(this.ComputerId);
			HWId.AppendChild(HWIdValue); 
			// Survey
			XmlElement Sur = doc.CreateElement("", "Survey", "");
			SysInfoRequestEL.AppendChild(Sur);
			// Survey is never set inside this class, so the caller must assign it before
			// serializing.
			XmlText SurValue = doc.CreateTextNode(this.Survey);
			Sur.AppendChild(SurValue); 
			// InternetSpeed
			XmlElement Inet = doc.CreateElement("", "InternetSpeed", "");
			SysInfoRequestEL.AppendChild(Inet);
			// InternetSpeed defaults to 0 and is written as "0" unless the caller sets it.
			XmlText InetValue = doc.CreateTextNode(Convert.ToString(this.InternetSpeed));
			Inet.AppendChild(InetValue); 
			// FreeSpace
			XmlElement FSpace = doc.CreateElement("", "FreeSpace", "");
			SysInfoRequestEL.AppendChild(FSpace);
			// FreeSpace and AvailableSpace are byte counts written as plain decimal text.
			XmlText FspaceValue = doc.CreateTextNode(Convert.ToString(this.FreeSpace));
			FSpace.AppendChild(FspaceValue); 
			// AvailableSpace
			XmlElement ASpace = doc.CreateElement("", "AvailableSpace", "");
			SysInfoRequestEL.AppendChild(ASpace);
			XmlText AspaceValue = doc.CreateTextNode(Convert.ToString(this.AvailableSpace));
			ASpace.AppendChild(AspaceValue); 
			// WinVersion
			XmlElement WV = doc.CreateElement("", "WinVersion", "");
			SysInfoRequestEL.AppendChild(WV);
			XmlText WVValue = doc.CreateTextNode(this.WinVersion);
			WV.AppendChild(WVValue); 
			// BaseBoardManufacturer
			XmlElement BBM = doc.CreateElement("", "BaseBoardManufacturer", "");
			SysInfoRequestEL.AppendChild(BBM);
			XmlText BBMValue = doc.CreateTextNode(this.BaseBoardManufacturer);
			BBM.AppendChild(BBMValue); 
			// Keyboard
			XmlElement KB = doc.CreateElement("", "Keyboard", "");
			SysInfoRequestEL.AppendChild(KB);
			XmlText KBValue = doc.CreateTextNode(this.Keyboard);
			KB.AppendChild(KBValue); 
			// TotalPhysicalMemory
			XmlElement TPM = doc.CreateElement("", "TotalPhysicalMemory", "");
			SysInfoRequestEL.AppendChild(TPM);
			// TotalPhysicalMemory is already a string taken from WMI, so it is written unchanged.
			XmlText TPMValue = doc.CreateTextNode(this.TotalPhysicalMemory);
			TPM.AppendChild(TPMValue); 
			// OsLanguage
			XmlElement OsLang = doc.CreateElement("", "OsLanguage", "");
			SysInfoRequestEL.AppendChild(OsLang);
			// OsLanguage and Workinglanguage are culture LCIDs as decimal text, fixed when the
			// object was constructed.
			XmlText OsLangValue = doc.CreateTextNode(this.OsLanguage);
			OsLang.AppendChild(OsLangValue); 
			// Workinglanguage
			XmlElement Work = doc.CreateElement("", "Workinglanguage", "");
			SysInfoRequestEL.AppendChild(Work);
			XmlText WorkValue = doc.CreateTextNode(this.Workinglanguage);
			Work.AppendChild(WorkValue); 
			// CdRoms
			XmlElement CD = doc.CreateElement("", "CdRoms", "");
			// Each collected name becomes its own child element, and an empty list still writes
			// the empty container element.
			SysInfoRequestEL.AppendChild(CD);
			foreach (String Val in this.CdRoms)
			{
				XmlElement Name = doc.CreateElement("", "CdRom", "");
				CD.AppendChild(Name);
				XmlText Value = doc.CreateTextNode(Val);
				Name.AppendChild(Value); 
			}
			// PointingDevices
			XmlElement PD = doc.CreateElement("", "PointingDevices", "");
			SysInfoRequestEL.AppendChild(PD);
			foreach (String Val in this.PointingDevices)
			{
				XmlElement Name = doc.CreateElement("", "PointingDevice", "");
				PD.AppendChild(Name);
				XmlText Value = doc.CreateTextNode(Val);
				Name.AppendChild(Value); 
			}
			// Printers
			XmlElement P = doc.CreateElement("", "Printers", "");
			SysInfoRequestEL.AppendChild(P);
			// Each Printer becomes one element with four children in the order Name,
			// CapabilityDescriptions, PaperSizesSupported and PrinterPaperNames, holding the
			// space-joined strings built in Collect.
			foreach (SystemInfo.Printer print in this.Printers)
			{
				XmlElement Printer = doc.CreateElement("", "Printer", "");
				P.AppendChild(Printer);
				// Name
				XmlElement name = doc.CreateElement("", "Name", "");
				XmlText nameVal = doc.CreateTextNode(print.Name);
				name.AppendChild(nameVal);
				Printer.AppendChild(name);
				// CapabilityDescription
				XmlElement cd = doc.CreateElement("", "CapabilityDescriptions", "");
				XmlText cdVal = doc.CreateTextNode(print.CapabilityDescriptions);
				cd.AppendChild(cdVal);
				Printer.AppendChild(cd);
				// PaperSizesSupported
				XmlElement pss = doc.CreateElement("", "PaperSizesSupported", "");
				XmlText pssVal = doc.CreateTextNode(print.PaperSizesSupported);
				pss.AppendChild(pssVal);
				Printer.AppendChild(pss);
				// PrinterPaperNames
				XmlElement ppn = doc.CreateElement("", "PrinterPaperNames", "");
				XmlText ppnVal = doc.CreateTextNode(print.PrinterPaperNames);
				ppn.AppendChild(ppnVal);
				Printer.AppendChild(ppn);
			}
			// Processors
			XmlElement Proc = doc.CreateElement("", "Processors", "");
			SysInfoRequestEL.AppendChild(Proc);
			// The child order here is Name, AddressWidth, DataWidth, Description, Manufacturer,
			// MaxClockSpeed, which differs from the order in which Collect assigns them.
			foreach (SystemInfo.Processor processor in this.Processors)
			{
				XmlElement Processor = doc.CreateElement("", "Processor", "");
				Proc.AppendChild(Processor);
				// Name
				XmlElement name = doc.CreateElement("", "Name", "");
				XmlText nameVal = doc.CreateTextNode(processor.Name);
				name.AppendChild(nameVal);
				Processor.AppendChild(name);
				// AddressWidth
				XmlElement aw = doc.CreateElement("", "AddressWidth", "");
				XmlText awVal = doc.CreateTextNode(processor.AddressWidth);
				aw.AppendChild(awVal);
				Processor.AppendChild(aw);
				// DataWidth
				XmlElement dw = doc.CreateElement("", "DataWidth", "");
				XmlText dwVal = doc.CreateTextNode(processor.DataWidth);
				dw.AppendChild(dwVal);
				Processor.AppendChild(dw);
				// Description
				XmlElement desc = doc.CreateElement("", "Description", "");
				XmlText descVal = doc.CreateTextNode(processor.Description);
				desc.AppendChild(descVal);
				Processor.AppendChild(desc);
				// Manufacturer
				XmlElement man = doc.CreateElement("", "Manufacturer", "");
				XmlText manVal = doc.CreateTextNode(processor.Manufacturer);
				man.AppendChild(manVal);
				Processor.AppendChild(man);
				// Maxclockspeed
				XmlElement mcs = doc.CreateElement("", "MaxClockSpeed", "");
				XmlText mcsVal = doc.CreateTextNode(processor.MaxClockSpeed);
				mcs.AppendChild(mcsVal);
				Processor.AppendChild(mcs);
			}

			// VideoControllers
			XmlElement VC = doc.CreateElement("", "VideoControllers", "");
			SysInfoRequestEL.AppendChild(VC);
			// Each controller gets its Name first, followed by the remaining fields in the order
			// listed here.
			foreach(SystemInfo.VideoController controller in this.VideoControllers)
			{
				XmlElement vController = doc.CreateElement("" , "VideoController", "");
				VC.AppendChild(vController);
				XmlElement name = doc.CreateElement("", "Name", "");
				XmlText nameVal = doc.CreateTextNode(controller.Name);
				name.AppendChild(nameVal);
				vController.AppendChild(name);
				XmlElement adapterCompability = doc.CreateElement("", "AdapterCompatibility", "");
				XmlText adapterCompabilityVal = doc.CreateTextNode(controller.AdapterCompatibility);
				adapterCompability.AppendChild(adapterCompabilityVal);
				vController.AppendChild(adapterCompability);
				XmlElement adapterDACType = doc.CreateElement("", "AdapterDACType", "");
				XmlText adapterDACTypeVal = doc.CreateTextNode(controller.AdapterDACType);
				adapterDACType.AppendChild(adapterDACTypeVal);
				vController.AppendChild(adapterDACType);
				XmlElement adapterRAM = doc.CreateElement("", "AdapterRAM", "");
				XmlText adapterRAMVal = doc.CreateTextNode(controller.AdapterRAM);
				adapterRAM.AppendChild(adapterRAMVal);
				vController.AppendChild(adapterRAM);
				XmlElement availability = doc.CreateElement("", "Availability", "");
				XmlText availabilityVal = doc.CreateTextNode(controller.Availability);
				availability.AppendChild(availabilityVal);
				vController.AppendChild(availability);
				XmlElement creationClassName = doc.CreateElement("", "CreationClassName", "");
				XmlText creationClassNameVal = doc.CreateTextNode(controller.CreationClassName);
				creationClassName.AppendChild(creationClassNameVal);
				vController.AppendChild(creationClassName);
				XmlElement currentBitsPerPixel = doc.CreateElement("", "CurrentBitsPerPixel", "");
				XmlText currentBitsPerPixelVal = doc.CreateTextNode(controller.CurrentBitsPerPixel);
				currentBitsPerPixel.AppendChild(currentBitsPerPixelVal);
				vController.AppendChild(currentBitsPerPixel);
				// This element is named CurrentHorizontalResoulution, matching the property, so
				// any reader of the XML must use this exact spelling.
				XmlElement currentHorizontalResoulution = doc.CreateElement("", "CurrentHorizontalResoulution", "");
				XmlText currentHorizontalResoulutionVal = doc.CreateTextNode(controller.CurrentHorizontalResoulution);
				currentHorizontalResoulution.AppendChild(currentHorizontalResoulutionVal);
				vController.AppendChild(currentHorizontalResoulution);
				XmlElement currentNumberOfColors = doc.CreateElement("", "CurrentNumberOfColors", "");
				XmlText currentNumberOfColorsVal = doc.CreateTextNode(controller.CurrentNumberOfColors);
				currentNumberOfColors.AppendChild(currentNumberOfColorsVal);
				vController.AppendChild(currentNumberOfColors);
				XmlElement currentNumberOfColumns = doc.CreateElement("", "CurrentNumberOfColumns", "");
				XmlText currentNumberOfColumnsVal = doc.CreateTextNode(controller.CurrentNumberOfColumns);
				currentNumberOfColumns.AppendChild(currentNumberOfColumnsVal);
				vController.AppendChild(currentNumberOfColumns);
				XmlElement currentNumberOfRows = doc.CreateElement("", "CurrentNumberOfRows", "");
				XmlText currentNumberOfRowsVal = doc.CreateTextNode(controller.CurrentNumberOfRows);
				currentNumberOfRows.AppendChild(currentNumberOfRowsVal);
				vController.AppendChild(currentNumberOfRows);
				XmlElement currentRefreshRate = doc.CreateElement("", "CurrentRefreshRate", "");
				XmlText currentRefreshRateVal = doc.CreateTextNode(controller.CurrentRefreshRate);
				currentRefreshRate.AppendChild(currentRefreshRateVal);
				vController.AppendChild(currentRefreshRate);
				XmlElement currentScanMode = doc.CreateElement("", "CurrentScanMode", "");
				XmlText currentScanModeVal = doc.CreateTextNode(controller.CurrentScanMode);
				currentScanMode.AppendChild(currentScanModeVal);
				vController.AppendChild(currentScanMode);
				XmlElement currentVerticalResolution = doc.CreateElement("", "CurrentVerticalResolution", "");
				XmlText currentVerticalResolutionVal = doc.CreateTextNode(controller.CurrentVerticalResolution);
				currentVerticalResolution.AppendChild(currentVerticalResolutionVal);
				vController.AppendChild(currentVerticalResolution);
				XmlElement description = doc.CreateElement("", "Description", "");
				XmlText descriptionVal = doc.CreateTextNode(controller.Description);
				description.AppendChild(descriptionVal);
				vController.AppendChild(description);
				XmlElement driverVersion = doc.CreateElement("", "DriverVersion", "");
				XmlText driverVersionVal = doc.CreateTextNode(controller.DriverVersion);
				driverVersion.AppendChild(driverVersionVal);
				vController.AppendChild(driverVersion);
				XmlElement infFilename = doc.CreateElement("", "InfFilename", "");
				XmlText infFilenameVal = doc.CreateTextNode(controller.InfFilename);
				infFilename.AppendChild(infFilenameVal);
				vController.AppendChild(infFilename);
				XmlElement infSection = doc.CreateElement("", "InfSection", "");
				XmlText infSectionVal = doc.CreateTextNode(controller.InfSection);
				infSection.AppendChild(infSectionVal);
				vController.AppendChild(infSection);
				XmlElement installedDisplayDrivers = doc.CreateElement("", "InstalledDisplayDrivers", "");
				XmlText installedDisplayDriversVal = doc.CreateTextNode(controller.InstalledDisplayDrivers);
				installedDisplayDrivers.AppendChild(installedDisplayDriversVal);
				vController.AppendChild(installedDisplayDrivers);
				XmlElement maxRefreshRate = doc.CreateElement("", "MaxRefreshRate", "");
				XmlText maxRefreshRateVal = doc.CreateTextNode(controller.MaxRefreshRate);
				maxRefreshRate.AppendChild(maxRefreshRateVal);
				vController.AppendChild(maxRefreshRate);
				XmlElement minRefreshRate = doc.CreateElement("", "MinRefreshRate", "");
				XmlText minRefreshRateVal = doc.CreateTextNode(controller.MinRefreshRate);
				minRefreshRate.AppendChild(minRefreshRateVal);
				vController.AppendChild(minRefreshRate);
				XmlElement numberOfColorPlanes = doc.CreateElement("", "NumberOfColorPlanes", "");
				XmlText numberOfColorPlanesVal = doc.CreateTextNode(controller.NumberOfColorPlanes);
				numberOfColorPlanes.AppendChild(numberOfColorPlanesVal);
				vController.AppendChild(numberOfColorPlanes);
				XmlElement videoArchitecture = doc.CreateElement("", "VideoArchitecture", "");
				XmlText videoArchitectureVal = doc.CreateTextNode(controller.VideoArchitecture);
				videoArchitecture.AppendChild(videoArchitectureVal);
				vController.AppendChild(videoArchitecture);
				XmlElement videoMemoryType = doc.CreateElement("", "VideoMemoryType", "");
				XmlText videoMemoryTypeVal = doc.CreateTextNode(controller.VideoMemoryType);
				videoMemoryType.AppendChild(videoMemoryTypeVal);
				vController.AppendChild(videoMemoryType);
				XmlElement videoModeDescription = doc.CreateElement("", "VideoModeDescription", "");
				XmlText videoModeDescriptionVal = doc.CreateTextNode(controller.VideoModeDescription);
				videoModeDescription.AppendChild(videoModeDescriptionVal);
				vController.AppendChild(videoModeDescription);
				XmlElement videoProcessor = doc.CreateElement("", "VideoProcessor", "");
				XmlText videoProcessorVal = doc.CreateTextNode(controller.VideoProcessor);
				videoProcessor.AppendChild(videoProcessorVal);
				vController.AppendChild(videoProcessor);
			}
			// The document is returned unsaved, and the caller decides how to serialize or send
			// it.
			return doc;
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Releases the searcher and stops the finalizer from running, since nothing remains for it
		/// to do.
		/// </summary>
		public void Dispose()
		{
            this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		#region Private members

		/// <summary>
		/// The list fields are created with the object, so their properties never return null.
		/// Collect only appends to them.
		/// </summary>
		private List<string> cdRoms = new List<string>();
		private string computerId;
		private string survey;
		/// <summary>
		/// These two fields are set only by callers through their properties; Collect does not
		/// touch them.
		/// </summary>
		private int internetSpeed;
		/// <summary>
		/// freeSpace and availableSpace start at 0 and are accumulated with += in Collect.
		/// </summary>
		private long freeSpace;
		private long availableSpace;
		private string winVersion;
		private string baseBoardManufacturer;
		/// <summary>
		/// Read when the object is constructed, not in Collect. The value is the installed UI
		/// culture's LCID as decimal text, for example "1033" for en-US.
		/// </summary>
		private string osLanguage = CultureInfo.InstalledUICulture.LCID.ToString();
		/// <summary>
		/// Taken from the current culture of the constructing thread, so it can differ from
		/// osLanguage.
		/// </summary>
		private string workinglanguage = CultureInfo.CurrentCulture.LCID.ToString();
		private string keyboard;
		private string totalPhysicalMemory;
		private List<string> pointingDevices = new List<string>();
		private List<Printer> printers = new List<Printer>();
		private List<Processor> processors = new List<Processor>();
		private List<VideoController> videoControllers = new List<VideoController>();

		/// <summary>
		/// Holds only the most recent searcher Collect created, and it is released in
		/// Dispose(bool).
		/// </summary>
		private ManagementObjectSearcher searcher;

		#endregion		

		#region Properties

		/// <summary>
		/// Collect assigns this from the MD5 hash. It is also publicly settable, so a caller can
		/// override it before calling XmlDoc.
		/// </summary>
		public string ComputerId
		{
			get { return this.computerId; }
			set { this.computerId = value; }
		}

		/// <summary>
		/// Survey has no source in this class and is only written into the XML as given.
		/// </summary>
		public string Survey
		{
			get { return this.survey; }
			set { this.survey = value; }
		}

		public int InternetSpeed
		{
			get { return this.internetSpeed; }
			set { this.internetSpeed = value; }
		}

		/// <summary>
		/// This is the total free bytes over fixed drives only.
		/// </summary>
		public long FreeSpace
		{
			get { return this.freeSpace; }
		}

		/// <summary>
		/// Despite its name, this returns the summed TotalSize of fixed drives, meaning total
		/// capacity.
		/// </summary>
		public long AvailableSpace
		{
			get { return this.availableSpace; }
		}

		public string WinVersion
		{
			get { return this.winVersion; }
		}

		public string BaseBoardManufacturer
		{
			get { return this.baseBoardManufacturer; }
		}

		/// <summary>
		/// Returns the live list rather than a copy, so changes made by callers show up in XmlDoc.
		/// </summary>
		public List<String> CdRoms
		{
			get { return this.cdRoms; }
		}

		public string Keyboard
		{
			get { return this.keyboard; } 
		}

		public string OsLanguage
		{
			get { return this.osLanguage; }
		}

		public string Workinglanguage
		{
			get { return this.workinglanguage; }
		}

		public string TotalPhysicalMemory
		{
			get { return this.totalPhysicalMemory; }
		}

		public List<String> PointingDevices
		{
			get { return this.pointingDevices; }
		}

		/// <summary>
		/// Returns the live list, so callers can add or remove Printer records before
		/// serialization.
		/// </summary>
		public List<Printer> Printers
		{
			get { return this.printers; }
		}

		public List<Processor> Processors
		{
			get { return this.processors; }
		}

		public List<VideoController> VideoControllers
		{
			get { return this.videoControllers; }
		}

		#endregion

		#region Subclass

		/// <summary>
		/// Holds one printer. The three descriptive properties are space-separated lists with a
		/// trailing space, or null when WMI reported nothing.
		/// </summary>
		public class Printer
		{
			private string name;
			private string capabilityDescriptions;
			private string paperSizesSupported;
			private string printerPaperNames;

			public string Name
			{
				get { return this.name; }
				set { this.name = value; }
			}

			public string CapabilityDescriptions
			{
				get { return this.capabilityDescriptions; }
				set { this.capabilityDescriptions = value; }
			}

			public string PaperSizesSupported
			{
				get { return this.paperSizesSupported; }
				set { this.paperSizesSupported = value; }
			}

			public string PrinterPaperNames
			{
				get { return this.printerPaperNames; }
				set { this.printerPaperNames = value; }
			}
		}

		/// <summary>
		/// Holds one processor's WMI values as text. Collect fills every field with GetString, so
		/// none of them is null after Collect.
		/// </summary>
		public class Processor
		{
			private string name;
			private string addressWidth;
			private string dataWidth;
			private string description;
			private string manufacturer;
			private string maxClockSpeed;

			public string Name
			{
				get { return this.name; }
				set { this.name = value; }
			}

			public string AddressWidth
			{
				get { return this.addressWidth; }
				set { this.addressWidth = value; }
			}

			public string MaxClockSpeed
			{
				get { return this.maxClockSpeed; }
				set { this.maxClockSpeed = value; }
			}

			public string Manufacturer
			{
				get { return this.manufacturer; }
				set { this.manufacturer = value; }
			}

			public string Description
			{
				get { return this.description; }
				set { this.description = value; }
			}

			public string DataWidth
			{
				get { return this.dataWidth; }
				set { this.dataWidth = value; }
			}
		}

		/// <summary>
		/// Holds one video controller's WMI values, all as text. Several backing field names differ
		/// in spelling from their property names, and only the properties are read elsewhere.
		/// </summary>
		public class VideoController
		{
            private string adapterCompability;
			private string adapterDACType;
			private string adapterRAM;
			private string availability;
            private string creationClassName;
			private string currentBitsPerPixel;
			private string currentHorizontalResoulution;
			private string currentNumberOfColors;
			private string currentNumberOfColums;
			private string currentNumberOfRows;
			private string currentRefreshRate;
			private string currentScanMode;
			private string currentVerticalResolution;
			private string descriptioin;
			private string driverVersion;
			private string infFilename;
			private string infSection;
			private string installedDisplayDrivers;
			private string maxRefreshRate;
			private string minRefreshRate;
			private string name;
			private string numberOfColorPlanes;
			private string videoArchitecure;
			private string videoMemoryType;
			private string videoModeDescription;
			private string videoProcessor;

			public string AdapterCompatibility
			{
				get { return this.adapterCompability; }
				set { this.adapterCompability = value; }
			}
		
			public string AdapterDACType
			{
				get { return this.adapterDACType; }
				set { this.adapterDACType = value; }
			}
		
			public string AdapterRAM
			{
				get { return this.adapterRAM; }
				set { this.adapterRAM = value; }
			}
		
			public string Availability
			{
				get { return this.availability; }
				set { this.availability = value; }
			}
		
			public string CreationClassName
			{
				get { return this.creationClassName; }
				set { this.creationClassName = value; }
			}
		
			public string CurrentBitsPerPixel
			{
				get { return this.currentBitsPerPixel; }
				set { this.currentBitsPerPixel = value; }
			}
		
			public string CurrentHorizontalResoulution
			{
				get { return this.currentHorizontalResoulution; }
				set { this.currentHorizontalResoulution = value; }
			}	
		
			public string CurrentNumberOfColors
			{
				get { return this.currentNumberOfColors; }
				set { this.currentNumberOfColors = value; }
			}
		
			public string CurrentNumberOfColumns
			{
				get { return this.currentNumberOfColums; }
				set { this.currentNumberOfColums = value; }
			}
		
			public string CurrentNumberOfRows
			{
				get { return this.currentNumberOfRows; }
				set { this.currentNumberOfRows = value; }
			}
		
			public string CurrentRefreshRate
			{
				get { return this.currentRefreshRate; }
				set { this.currentRefreshRate = value; }
			}
		
			public string CurrentScanMode
			{
				get { return this.currentScanMode; }
                set { this.currentScanMode = value; }
			}
		
			public string CurrentVerticalResolution
			{
				get { return this.currentVerticalResolution; }
				set { this.currentVerticalResolution = value; }
			}
		
			public string Description
			{
				get { return this.descriptioin; }
				set { this.descriptioin = value; }
			}
		
			public string DriverVersion
			{
				get { return this.driverVersion; }
				set { this.driverVersion = value; }
			}

			public string InfFilename
			{
				get { return this.infFilename; }
				set { this.infFilename = value; }
			}

			public string InfSection
			{
				get { return this.infSection; }
				set { this.infSection = value; }
			}

			public string InstalledDisplayDrivers
			{
				get { return this.installedDisplayDrivers; }
				set { this.installedDisplayDrivers = value; }
			}
		
			public string MaxRefreshRate
			{
				get { return this.maxRefreshRate; }
				set { this.maxRefreshRate = value; }
			}
		
			public string MinRefreshRate
			{
				get { return this.minRefreshRate; }
				set { this.minRefreshRate = value; }
			}
		
			public string Name
			{
				get { return this.name; }
				set { this.name = value; }
			}
		
			public string NumberOfColorPlanes
			{
				get { return this.numberOfColorPlanes; }
				set { this.numberOfColorPlanes = value; }
			}
		
			public string VideoArchitecture
			{
				get { return this.videoArchitecure; }
				set { this.videoArchitecure = value; }
			}
		
			public string VideoMemoryType
			{
				get { return this.videoMemoryType; }
				set { this.videoMemoryType = value; }
			}
		
			public string VideoModeDescription
			{
				get { return this.videoModeDescription; }
				set { this.videoModeDescription = value; }
			}
		
			public string VideoProcessor
			{
				get { return this.videoProcessor; }
				set { this.videoProcessor = value; }
			}
		}
		#endregion

		/// <summary>
		/// Only the disposing path does any work, because the searcher is a managed object. The
		/// finalizer path, with disposing false, leaves it alone.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Setting the field to null after disposing makes a second Dispose call do
				// nothing.
				if (this.searcher != null)
				{
					this.searcher.Dispose();
					this.searcher = null;
				}
			}
		}
	}
}
