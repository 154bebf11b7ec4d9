/*
 * Registers an Excel XLL module whose one function category exposes push, pull, link, time and a
 * hidden range-test function, each named from a branding resource. The static methods in
 * XLLContainer act as those worksheet functions: they validate optional arguments, call local RTD
 * servers through CallWorksheetFunction with page and folder names as topic strings, and check
 * login, pause state and the page through Common.Instance.API. The display functions take the
 * status text an iPull cell returns, decode page and folder from it, and size the page content to
 * the calling range. Push queues converted range content through Common.Instance and uses
 * PushProxy's pending flag to skip status-driven recalculations. Logging is configured when the
 * module initializes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using AddinExpress.MSO;
using AddinExpress.RTD;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using ixverio;

using System.IO;
using log4net;
using System.Reflection;
using log4net.Config;

namespace fendenix
{
	[ComVisible(true)]
    public class daltaTra : ADXXLLModule
    {
        /// <summary>
        /// Every function descriptor below is added to this one category, whose name comes from a
        /// resource.
        /// </summary>
        ADXExcelFunctionCategory ipushpull;
//======================================================================= tPush
		ADXExcelFunctionDescriptor tPush;
		ADXExcelParameterDescriptor iPush_pageName;
		ADXExcelParameterDescriptor iPush_folderName;
		ADXExcelParameterDescriptor iPush_values;
		ADXExcelParameterDescriptor iPush_formats;
		ADXExcelParameterDescriptor iPush_styles;
		ADXExcelParameterDescriptor iPush_frequency;
		ADXExcelParameterDescriptor iPush_update;
		ADXExcelParameterDescriptor iPush_fullColor;
//======================================================================== tRangeTest
		ADXExcelFunctionDescriptor tRangeTest;
		ADXExcelParameterDescriptor iRangeTest_contents;
		ADXExcelParameterDescriptor iRangeTest_extractStyle;
		ADXExcelParameterDescriptor iRangeTest_numTests;
//======================================================================= tPushLink
		ADXExcelFunctionDescriptor tPushLink;
		ADXExcelParameterDescriptor iPushLink_pageName;
		ADXExcelParameterDescriptor iPushLink_folderName;
		ADXExcelParameterDescriptor iPushLink_displayText;
//======================================================================= tPull
		ADXExcelFunctionDescriptor tPullDescriptor;
		ADXExcelParameterDescriptor iPull_pageName;
		ADXExcelParameterDescriptor iPull_folderName;
		ADXExcelParameterDescriptor iPull_interval;
		ADXExcelParameterDescriptor iPull_update;
//======================================================================= tPullDisplay
		ADXExcelFunctionDescriptor tPullDisplayDescriptor;
		ADXExcelParameterDescriptor iPullDisplay_iPullCellRef;
//======================================================================= tPushExternalLink
		ADXExcelFunctionDescriptor tPushExternalLinkDescriptor;
		ADXExcelParameterDescriptor iPushExternalLink_URL;
		ADXExcelParameterDescriptor iPushExternalLink_displayText;
//======================================================================== tPullDisplayInfo
		ADXExcelFunctionDescriptor tPullDisplayInfoDescriptor;
		ADXExcelParameterDescriptor iPullDisplayInfo_item;
		ADXExcelParameterDescriptor iPullDisplayInfo_pageName;
		ADXExcelParameterDescriptor iPullDisplayInfo_folderName;
//======================================================================== tPullTime
		ADXExcelFunctionDescriptor tPullTimeDescriptor;
		ADXExcelParameterDescriptor iPullTime_intervalDescriptor;
		ADXExcelParameterDescriptor iPullTime_textDescriptor;
//======================================================================== End
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Visual styles are enabled before the components are built.
		/// </summary>
		public daltaTra()
        {
            Application.EnableVisualStyles();
            InitializeComponent();
        }

		/// <summary>
		/// The log config path is a plain concatenation, so RWFolderPath must end with a separator;
		/// edits to the file are picked up while Excel runs.
		/// </summary>
		private void daltaTra_Initialize(object sender, EventArgs e)
		{
			// Load the logging config
			// Watch for changes
			XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(sollaDorConfig.RWFolderPath + "ipushpull.logconfig"));
		}

        /// <summary>
        /// Each parameter descriptor is built on the shared components container, so it is disposed
        /// with the module; parameters marked AcceptAsArray false (format, style and test ranges)
        /// reach the functions as references rather than value arrays.
        /// </summary>
        private void InitializeComponent()
        {
			this.components = new System.ComponentModel.Container();
			this.ipushpull = new AddinExpress.MSO.ADXExcelFunctionCategory(this.components);
			this.tPush = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.iPush_pageName = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPush_folderName = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPush_values = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPush_formats = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPush_styles = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPush_frequency = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPush_update = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPush_fullColor = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.tRangeTest = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.iRangeTest_contents = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iRangeTest_extractStyle = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iRangeTest_numTests = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.tPushLink = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.iPushLink_pageName = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPushLink_folderName = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPushLink_displayText = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.tPullDescriptor = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.iPull_pageName = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPull_folderName = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPull_interval = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPull_update = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.tPullDisplayDescriptor = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.iPullDisplay_iPullCellRef = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.tPushExternalLinkDescriptor = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.iPushExternalLink_URL = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPushExternalLink_displayText = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.tPullDisplayInfoDescriptor = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.iPullDisplayInfo_pageName = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPullDisplayInfo_folderName = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPullDisplayInfo_item = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.tPullTimeDescriptor = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
			this.iPullTime_intervalDescriptor = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			this.iPullTime_textDescriptor = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
			// 
			// ipushpull
			// 
			this.ipushpull.CategoryName = fendenix.Properties.Resources.IPP_XLL_WHITE_LABEL_SYSTEM_NAME;
			this.ipushpull.FunctionDescriptors.Add(this.tPush);
			this.ipushpull.FunctionDescriptors.Add(this.tRangeTest);
			this.ipushpull.FunctionDescriptors.Add(this.tPushLink);
			this.ipushpull.FunctionDescriptors.Add(this.tPullDescriptor);
			this.ipushpull.FunctionDescriptors.Add(this.tPullDisplayDescriptor);
			this.ipushpull.FunctionDescriptors.Add(this.tPushExternalLinkDescriptor);
			this.ipushpull.FunctionDescriptors.Add(this.tPullDisplayInfoDescriptor);
			this.ipushpull.FunctionDescriptors.Add(this.tPullTimeDescriptor);
			// 
			// tPush
			// 
			this.tPush.Description = "Updates a page with the values, formats and styles of the specified range(s) of cells";
			this.tPush.FunctionName = "iPush" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING;
			this.tPush.ParameterDescriptors.Add(this.iPush_pageName);
			this.tPush.ParameterDescriptors.Add(this.iPush_folderName);
			this.tPush.ParameterDescriptors.Add(this.iPush_values);
			this.tPush.ParameterDescriptors.Add(this.iPush_formats);
			this.tPush.ParameterDescriptors.Add(this.iPush_styles);
			this.tPush.ParameterDescriptors.Add(this.iPush_frequency);
			this.tPush.ParameterDescriptors.Add(this.iPush_update);
			this.tPush.ParameterDescriptors.Add(this.iPush_fullColor);
			// 
			// iPush_pageName
			// 
			this.iPush_pageName.Description = "The name of the Page you wish to update";
			this.iPush_pageName.ParameterName = "pageName";
			// 
			// iPush_folderName
			// 
			this.iPush_folderName.Description = "The name of the Folder the Page belongs to";
			this.iPush_folderName.ParameterName = "folderName";
			// 
			// iPush_values
			// 
			this.iPush_values.Description = "The range containing the values you wish to publish";
			this.iPush_values.ParameterName = "valueRange";
			// 
			// iPush_formats
			// 
			this.iPush_formats.AcceptAsArray = false;
			this.iPush_formats.Description = "OPTIONAL The range containing the formats you wish to apply to the values (usually" +
    " the same as the ValueRange)";
			this.iPush_formats.ParameterName = "formatRange";
			// 
			// iPush_styles
			// 
			this.iPush_styles.AcceptAsArray = false;
			this.iPush_styles.Description = "OPTIONAL The range containing the styles you wish to apply to the values (usually" +
    " the same as the ValueRange)";
			this.iPush_styles.ParameterName = "styleRange";
			// 
			// iPush_frequency
			// 
			this.iPush_frequency.Description = "OPTIONAL Minimum number of seconds between updates. Positive integer. Defaults to" +
    " setting from server";
			this.iPush_frequency.ParameterName = "interval";
			// 
			// iPush_update
			// 
			this.iPush_update.Description = "OPTIONAL Turns publication of the Page on or off.  TRUE or FALSE.  Default is TRU" +
    "E";
			this.iPush_update.ParameterName = "update";
			// 
			// iPush_fullColor
			// 
			this.iPush_fullColor.Description = "Use full excel colors, including conditional formatting and table formatting";
			this.iPush_fullColor.ParameterName = "fullColor";
			// 
			// tRangeTest
			// 
			this.tRangeTest.FunctionName = "iRangeTest" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING;
			this.tRangeTest.IsHidden = true;
			this.tRangeTest.ParameterDescriptors.Add(this.iRangeTest_contents);
			this.tRangeTest.ParameterDescriptors.Add(this.iRangeTest_extractStyle);
			this.tRangeTest.ParameterDescriptors.Add(this.iRangeTest_numTests);
			// 
			// iRangeTest_contents
			// 
			this.iRangeTest_contents.AcceptAsArray = false;
			this.iRangeTest_contents.ParameterName = "contents";
			// 
			// iRangeTest_extractStyle
			// 
			this.iRangeTest_extractStyle.ParameterName = "extractStyle";
			// 
			// iRangeTest_numTests
			// 
			this.iRangeTest_numTests.ParameterName = "numTests";
			// 
			// tPushLink
			// 
			this.tPushLink.Description = "Creates a link between pages";
			this.tPushLink.FunctionName = "iPush" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING + "Link";
			this.tPushLink.ParameterDescriptors.Add(this.iPushLink_pageName);
			this.tPushLink.ParameterDescriptors.Add(this.iPushLink_folderName);
			this.tPushLink.ParameterDescriptors.Add(this.iPushLink_displayText);
			// 
			// iPushLink_pageName
			// 
			this.iPushLink_pageName.Description = "The name of the page this cell should be linked to";
			this.iPushLink_pageName.ParameterName = "pageName";
			// 
			// iPushLink_folderName
			// 
			this.iPushLink_folderName.Description = "The name of the Folder the Page belongs to";
			this.iPushLink_folderName.ParameterName = "folderName";
			// 
			// iPushLink_displayText
			// 
			this.iPushLink_displayText.Description = "The text that should be displayed in this cell. Excel formulas are permitted";
			this.iPushLink_displayText.ParameterName = "displayText";
			// 
			// tPullDescriptor
			// 
			this.tPullDescriptor.Description = "Subscribes to updates to a page. Use PullDisplay to display the contents of the P" +
    "age";
			this.tPullDescriptor.FunctionName = "iPull" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING;
			this.tPullDescriptor.ParameterDescriptors.Add(this.iPull_pageName);
			this.tPullDescriptor.ParameterDescriptors.Add(this.iPull_folderName);
			this.tPullDescriptor.ParameterDescriptors.Add(this.iPull_interval);
			this.tPullDescriptor.ParameterDescriptors.Add(this.iPull_update);
			// 
			// iPull_pageName
			// 
			this.iPull_pageName.Description = "The name of the Page you wish to subscribe to";
			this.iPull_pageName.ParameterName = "pageName";
			// 
			// iPull_folderName
			// 
			this.iPull_folderName.Description = "The name of the Folder the Page belongs to";
			this.iPull_folderName.ParameterName = "folderName";
			// 
			// iPull_interval
			// 
			this.iPull_interval.Description = "OPTIONAL Minimum number of seconds between updates. Positive integer. Defaults to" +
    " setting from server";
			this.iPull_interval.ParameterName = "interval";
			// 
			// iPull_update
			// 
			this.iPull_update.Description = "OPTIONAL Turns subscription to the Page on or off.  TRUE or FALSE.  Default is TR" +
    "UE";
			this.iPull_update.ParameterName = "update";
			// 
			// tPullDisplayDescriptor
			// 
			this.tPullDisplayDescriptor.Description = "Displays the contents of a page being subscribed to using Pull. Array Formula";
			this.tPullDisplayDescriptor.FunctionName = "iPull" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING + "Display";
			this.tPullDisplayDescriptor.ParameterDescriptors.Add(this.iPullDisplay_iPullCellRef);
			// 
			// iPullDisplay_iPullCellRef
			// 
			this.iPullDisplay_iPullCellRef.Description = "A reference to a cell where Pull is being called";
			this.iPullDisplay_iPullCellRef.ParameterName = "iPull" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING + "CellRef";
			// 
			// tPushExternalLinkDescriptor
			// 
			this.tPushExternalLinkDescriptor.Description = "Creates a link with an external web page";
			this.tPushExternalLinkDescriptor.FunctionName = "iPush" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING + "External" +
    "Link";
			this.tPushExternalLinkDescriptor.ParameterDescriptors.Add(this.iPushExternalLink_URL);
			this.tPushExternalLinkDescriptor.ParameterDescriptors.Add(this.iPushExternalLink_displayText);
			// 
			// iPushExternalLink_URL
			// 
			this.iPushExternalLink_URL.Description = "URL of the external web page to link to";
			this.iPushExternalLink_URL.ParameterName = "URL";
			// 
			// iPushExternalLink_displayText
			// 
			this.iPushExternalLink_displayText.Description = "The text that should be displayed in this cell. Excel formulas are permitted";
			this.iPushExternalLink_displayText.ParameterName = "displayText";
			// 
			// tPullDisplayInfoDescriptor
			// 
			this.tPullDisplayInfoDescriptor.Description = "Displays additional information about a page";
			this.tPullDisplayInfoDescriptor.FunctionName = "iPull" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING + "Display" +
    "Info";
			this.tPullDisplayInfoDescriptor.ParameterDescriptors.Add(this.iPullDisplayInfo_pageName);
			this.tPullDisplayInfoDescriptor.ParameterDescriptors.Add(this.iPullDisplayInfo_folderName);
			this.tPullDisplayInfoDescriptor.ParameterDescriptors.Add(this.iPullDisplayInfo_item);
			// 
			// iPullDisplayInfo_pageName
			// 
			this.iPullDisplayInfo_pageName.Description = "The name of the Page you wish to query";
			this.iPullDisplayInfo_pageName.ParameterName = "pageName";
			// 
			// iPullDisplayInfo_folderName
			// 
			this.iPullDisplayInfo_folderName.Description = "The name of the folder which contains the page";
			this.iPullDisplayInfo_folderName.ParameterName = "folderName";
			// 
			// iPullDisplayInfo_item
			// 
			this.iPullDisplayInfo_item.Description = "OPTIONAL: The meta-data required (WHENUPDATED (default), DESCRIPTION, MINPULLINTE" +
    "RVAL, MINPUSHINTERVAL, PUBLIC, WHENCREATED, WHOCREATED, WHOUPDATED, NUMROWS, NUMCO" +
    "LS, URL)";
			this.iPullDisplayInfo_item.ParameterName = "item";
			// 
			// tPullTimeDescriptor
			// 
			this.tPullTimeDescriptor.Description = "Live time at the specified interval. Use to force a push that would otherwise no" +
    "t occur";
			this.tPullTimeDescriptor.FunctionName = "iPull" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING + "Time";
			this.tPullTimeDescriptor.ParameterDescriptors.Add(this.iPullTime_intervalDescriptor);
			this.tPullTimeDescriptor.ParameterDescriptors.Add(this.iPullTime_textDescriptor);
			// 
			// iPullTime_intervalDescriptor
			// 
			this.iPullTime_intervalDescriptor.Description = "OPTIONAL: The number of seconds between updates. Default is 10 seconds";
			this.iPullTime_intervalDescriptor.ParameterName = "interval";
			// 
			// iPullTime_textDescriptor
			// 
			this.iPullTime_textDescriptor.Description = "OPTIONAL: Set to TRUE to return the time as a string, or FALSE to return it as a " +
    "number";
			this.iPullTime_textDescriptor.ParameterName = "text";
			// 
			// daltaTra
			// 
			this.AddinName = "TPICAPFUSIONExcelAddin";
			this.OnInitialize += new System.EventHandler(this.daltaTra_Initialize);

        }

		#region AddinExpress XLL Members

		/// <summary>
		/// The container is created lazily if absent, so the framework always gets a non-null one.
		/// </summary>
		public override System.ComponentModel.IContainer GetContainer()
		{
			if (components == null)
				components = new System.ComponentModel.Container();
			return components;
		}

		/// <summary>
		/// COM registration and unregistration pass the type straight to the base module's XLL
		/// helpers.
		/// </summary>
		[ComRegisterFunction()]
		public static void RegisterXLL( Type t )
		{
			ADXXLLModule.RegisterXLLInternal( t );
		}

		[ComUnregisterFunction()]
		public static void UnregisterXLL( Type t )
		{
			ADXXLLModule.UnregisterXLLInternal( t );
		}

		#endregion

	    /// <summary>
	    /// Null when the current XLL module is not this class.
	    /// </summary>
	    public static daltaTra CurrentInstance
	    {
		    get { return ADXXLLModule.CurrentInstance as daltaTra; }
	    }

	    //==========================================================================
		// Functions
		//==========================================================================
		//==========================================================================

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Each public method here is an Excel worksheet function; each returns at once while the
		/// function wizard is open, so no RTD topic, push or link is started from it.
		/// </summary>
		internal static class XLLContainer
		{
			internal static daltaTra Module => ADXXLLModule.CurrentInstance as daltaTra;

		    /// <summary>
		    /// Omitted gives 0; Excel numbers arrive as a boxed double, so 2.9 becomes 2. A text or
		    /// bool argument fails the unboxing, is caught, and returns false with 0. Negative
		    /// values pass here and are rejected by callers.
		    /// </summary>
		    private static bool ValidateInterval(object interval, out int typedInterval)
		    {
		        try
		        {
		            if ((interval == null) || (interval is Missing))
		                typedInterval = 0;
		            else
		                typedInterval = (int)(double)interval; // gets sent as a double, but we want an int
		            return true;
		        }
		        catch (Exception) { }

		        typedInterval = 0;
                return false;
		    }

		    /// <summary>
		    /// Omitted gives true; anything not a boxed bool, such as the number 1, fails the cast
		    /// and returns false.
		    /// </summary>
		    private static bool ValidateUpdate(object update, out bool typedUpdate)
		    {
		        try
		        {
		            if ((update == null) || (update is Missing))
		                typedUpdate = true;
		            else
		                typedUpdate = (bool)update;
		            return true;
		        }
		        catch (Exception) { }

		        typedUpdate = false;
                return false;
		    }

		    /// <summary>
		    /// Both an omitted and an unreadable argument fall back to the configured default; the
		    /// bool result only marks which case happened.
		    /// </summary>
		    private static bool ValidateFullColor(object fullColor, out bool typedFullColor)
		    {
		        try
		        {
		            if ((fullColor == null) || (fullColor is Missing))
		                typedFullColor = sollaDorConfig.Current.FullColorDefault;
		            else
		                typedFullColor = (bool)fullColor;
		            return true;
		        }
		        catch (Exception) { }

		        typedFullColor = sollaDorConfig.Current.FullColorDefault;
		        return false;
		    }

			//==========================================================================
			public static string iPullFusion(string pageName, string folderName, object interval, object update)
			{
				if (IsInFunctionWizard())
					return "";

				int intInterval; 
				bool boolUpdate;

				if (!ValidateInterval(interval, out intInterval) || (intInterval < 0))
					return fendenix.Properties.Resources.IPP_XLL_ERR_INTERVAL;

				if (!ValidateUpdate(update, out boolUpdate))
					return fendenix.Properties.Resources.IPP_XLL_ERR_UPDATE;

				// Trimming and upper-casing make " desk" and "DESK" send the same topic strings,
				// so they share one subscription.
				pageName = pageName.Trim();
				folderName = folderName.Trim();

				pageName = pageName.ToUpper();
				folderName = folderName.ToUpper();

				// The server argument is null, so the RTD server is looked up locally; the topic
				// is GUID, page, folder, interval and update as strings.
				string rtnString = Module.CallWorksheetFunction(ADXExcelWorksheetFunction.Rtd, 
					"telnorex.iPullRtd",
					null,
					fendenix.Properties.Resources.IPP_RTD_IPULL_GUID,
					pageName,
					folderName,
					intInterval.ToString(),
					boolUpdate.ToString()) as string;

				// With no string from the RTD server, a local status is built; login is checked
				// first, then the page, then the global pause.
				if (rtnString == null)
				{
					if (!Common.Instance.API.LoggedIn)
						return $"{DateTime.Now.ToString("HH:mm:ss")} {fendenix.Properties.Resources.IPP_XLL_NOT_LOGGED_IN}";

					var page = Common.Instance.API.GetPageByName(folderName, pageName);
					if (page == null)
						return fendenix.Properties.Resources.IPP_XLL_INVALID_PAGE_OR_FOLDER;

					if (Common.Instance.API.PauseAllUpdates)
						return $"{DateTime.Now.ToString("HH:mm:ss")} {fendenix.Properties.Resources.IPP_XLL_GLOBAL_PAUSED}";

					rtnString = $"{DateTime.Now.ToString("HH:mm:ss")} Subscribing... [{page.Name}][{page.Folder.Name}]";
				}

				// The paused marker is appended to either status only while logged in.
				if (Common.Instance.API.LoggedIn)
				{
					if (!boolUpdate || Common.Instance.API.PauseAllUpdates)
						rtnString += fendenix.Properties.Resources.IPP_XLL_PAUSED;
				}

				return rtnString ?? "";
			}

			public static object[,] iPullFusionDisplay(string iPullFusionCellRef)
			{
				if (IsInFunctionWizard())
					return new [,] { {""} };

				object[,] retVal = null;

				// An empty reference is echoed back in a single cell.
				if (String.IsNullOrEmpty(iPullFusionCellRef))
					return new[,] {{iPullFusionCellRef}};
					
				// Error texts written by iPull are passed on as they are instead of being decoded
				// as page and folder.
				if (iPullFusionCellRef.Contains(fendenix.Properties.Resources.IPP_XLL_NOT_LOGGED_IN))
					return new [,] { { fendenix.Properties.Resources.IPP_XLL_NOT_LOGGED_IN } };

				if (iPullFusionCellRef.Contains(fendenix.Properties.Resources.IPP_XLL_INVALID_PAGE_OR_FOLDER))
					return new [,] { { fendenix.Properties.Resources.IPP_XLL_INVALID_PAGE_OR_FOLDER } };

				if (iPullFusionCellRef.Contains(fendenix.Properties.Resources.IPP_XLL_GLOBAL_PAUSED))
					return new [,] { { fendenix.Properties.Resources.IPP_XLL_GLOBAL_PAUSED } };
				
				// Decode the iPullFusionCellRef
				string pageName, folderName;
				Common.DecodeiPullString(iPullFusionCellRef, out pageName, out folderName);

				var page = Common.Instance.API.GetPageByName(folderName, pageName);
				if (page != null)
				{
					// The caller is the array formula's own range, and its size sets the returned
					// array's shape.
					var rangeRef = Module.CallWorksheetFunction(ADXExcelWorksheetFunction.Caller) as ADXExcelRef;
					// The size check uses the cell counts, so a single row or column is measured
					// too; the cast to long prevents int overflow on very large ranges.
					if ((long) (rangeRef.RowLast - rangeRef.RowFirst + 1) * (rangeRef.ColumnLast - rangeRef.ColumnFirst + 1) > Common.MaxCellSelection)
						return new [,] { { string.Format(fendenix.Properties.Resources.IPP_XLL_RANGE_OVERSIZED, Common.MaxCellSelection) } };

					// A 10-row by 3-column array formula gets a 10x3 array of the page's content.
					retVal = Common.Instance.RangeConverter.IPPContentToArray(page.Content, rangeRef.RowLast-rangeRef.RowFirst + 1, rangeRef.ColumnLast - rangeRef.ColumnFirst + 1, false);
				}
				else
				{
					retVal = new[,] {{fendenix.Properties.Resources.IPP_XLL_ERR_IPULLDISPLAY_GENERAL}};
				}

				return retVal;
			}

			public static object iPullFusionDisplayInfo(string iPullFusionCellRef, string item)
			{
				if (IsInFunctionWizard())
					return null;

				// This general error is also the result when the page is not found.
				object retVal = fendenix.Properties.Resources.IPP_XLL_ERR_IPAGEDETAILS_GENERAL;

				if (String.IsNullOrEmpty(iPullFusionCellRef) || iPullFusionCellRef.Contains(fendenix.Properties.Resources.IPP_XLL_NOT_LOGGED_IN) || iPullFusionCellRef.Contains(fendenix.Properties.Resources.IPP_XLL_INVALID_PAGE_OR_FOLDER))
					return retVal;

				string pageName, folderName;
				Common.DecodeiPullString(iPullFusionCellRef, out pageName, out folderName);

				var page = Common.Instance.API.GetPageByName(folderName, pageName);
				if (page != null)
				{
					object itemVal = null;
					if (page.GetMetaData(item, out itemVal))
						retVal = itemVal;
					else
						retVal = fendenix.Properties.Resources.IPP_XLL_ERR_IPAGEDETAILS_ITEM;
				}

				return retVal;
			}


			/// <summary>
			/// Queues the range's content for a push to the page after the calculation and shows the
			/// page's push status through the push RTD server. Nothing is queued while updates are
			/// paused or update is FALSE.
			/// </summary>
			public static string iPushFusion(string pageName, string folderName, object valueRange, object formatRange, object styleRange, object interval, object update, object fullColor)
			{
				if (IsInFunctionWizard())
					return "";

				int intInterval;
				bool boolUpdate;
				bool boolFullColor;

				if (!ValidateInterval(interval, out intInterval) || (intInterval < 0))
					return fendenix.Properties.Resources.IPP_XLL_ERR_INTERVAL;

				if (!ValidateUpdate(update, out boolUpdate))
					return fendenix.Properties.Resources.IPP_XLL_ERR_UPDATE;

				// The result is ignored; an unreadable fullColor just uses the default.
				ValidateFullColor(fullColor, out boolFullColor);

				pageName = pageName.Trim();
				folderName = folderName.Trim();

				// The RTD call comes before the login and page checks, so each recalculation keeps
				// the push topic requested even on those early returns.
				string rtnString = Module.CallWorksheetFunction(ADXExcelWorksheetFunction.Rtd,
					"telnorex.iPushRtd",
					null,
					fendenix.Properties.Resources.IPP_RTD_IPUSH_GUID,
					pageName,
					folderName,
					intInterval.ToString(),
					boolUpdate.ToString()) as string;

				if (!Common.Instance.API.LoggedIn)
					return $"{DateTime.Now.ToString("HH:mm:ss")} {fendenix.Properties.Resources.IPP_XLL_NOT_LOGGED_IN}";

				var page = Common.Instance.API.GetPageByName(folderName, pageName);
				if (page == null)
					return fendenix.Properties.Resources.IPP_XLL_INVALID_PAGE_OR_FOLDER;

				// A recalculation brought by the push status (the proxy's pending refresh) has
				// nothing new to send.
				var proxy = Common.Instance.GetOrCreatePushProxy(pageName, folderName, intInterval, boolUpdate);
				// Trace: a push completes, the flag turns true, the status update recalculates
				// this cell, this branch clears the flag without queuing, and the next change to
				// the range queues again.
				if (proxy.RefreshDataPending)
					proxy.RefreshDataPending = false;
				else if (boolUpdate && !Common.Instance.API.PauseAllUpdates)
				{
					// A single cell arrives as its value, a block as a 0-based array.
					var values = valueRange as object[,] ?? new[,] { { valueRange } };
					// Format and style ranges arrive as references, so a value array here yields
					// null formats.
					var formats = formatRange as ADXExcelRef;
					var content = Common.Instance.RangeConverter.RangeToIPPContent(values, formats, styleRange as ADXExcelRef);
					var app = iPushPullRibbon.CurrentInstance.ExcelApp;
					// Full colours need a format range, which is read back from the live Excel
					// range at its location string.
					if (boolFullColor && formats != null)
						content = Common.Instance.RangeConverter.EnrichContentWithFullColors(app.Range[LinkManager.CreateLocationString(formats)], content);

					var caller = Module.CallWorksheetFunction(ADXExcelWorksheetFunction.Caller) as ADXExcelRef;
					// The workbook holding the calling cell goes with the queued push.
					Excel.Workbook wb = app.Range[LinkManager.CreateLocationString(caller)].Worksheet.Parent;
					Common.Instance.QueuePush(page, content, pageName, folderName, intInterval, boolUpdate, wb);
				}

				// Without an RTD value the page's own last push status is shown.
				if (String.IsNullOrEmpty(rtnString))
					rtnString = page.LastPushStatusString;

				// The paused marker shows whether update is FALSE or all updates are paused, even
				// though the RTD call above still ran.
				if (!boolUpdate || Common.Instance.API.PauseAllUpdates)
					rtnString += fendenix.Properties.Resources.IPP_XLL_PAUSED;

				return rtnString;
			}

			/// <summary>
			/// Links the calling cell to a page ("folder/page"); the cell shows displayText.
			/// </summary>
			public static string iPushFusionLink(string pageName, string folderName, string displayText)
			{
				if (IsInFunctionWizard())
					return "";

				if (String.IsNullOrWhiteSpace(pageName))
					return fendenix.Properties.Resources.IPP_XLL_ERR_IPUSHLINK_PAGE;

				if (String.IsNullOrWhiteSpace(folderName))
					return fendenix.Properties.Resources.IPP_XLL_ERR_IPUSHLINK_FOLDER;

				// Names are trimmed but keep their case, so " Desk " and "Prices " give
				// "Desk/Prices".
				RegisterLink(false, folderName.Trim() + "/" + pageName.Trim());
				// A missing display text shows as an empty cell.
				return displayText ?? "";
			}

			/// <summary>
			/// Links the calling cell to an external web page; the cell shows displayText.
			/// </summary>
			public static string iPushFusionExternalLink(string URL, string displayText)
			{
				if (IsInFunctionWizard())
					return "";

				if (String.IsNullOrWhiteSpace(URL))
					return fendenix.Properties.Resources.IPP_XLL_ERR_IPUSHLINK_URL;

				RegisterLink(true, URL.Trim());
				return displayText ?? "";
			}

			/// <summary>
			/// The link RTD server keeps the calling cell's link in Common.Instance.Links, where
			/// RangeConverter finds it when the cell is pushed.
			/// </summary>
			private static void RegisterLink(bool external, string url)
			{
				// The caller's location string is part of the topic, so each linking cell has its
				// own RTD topic.
				var caller = Module.CallWorksheetFunction(ADXExcelWorksheetFunction.Caller) as ADXExcelRef;
				Module.CallWorksheetFunction(ADXExcelWorksheetFunction.Rtd,
					"telnorex.iPushLinkRtd",
					null,
					fendenix.Properties.Resources.IPP_RTD_IPUSHLINK_GUID,
					LinkManager.CreateLocationString(caller),
					true.ToString(),
					external.ToString(),
					url);
			}

			/// <summary>
			/// The time, every interval seconds (0 or omitted: the server's default), as text unless
			/// text is FALSE.
			/// </summary>
			public static object iPullFusionTime(object interval, object text)
			{
				if (IsInFunctionWizard())
					return "";

				int intInterval;
				if (!ValidateInterval(interval, out intInterval) || (intInterval < 0))
					return fendenix.Properties.Resources.IPP_XLL_ERR_INTERVAL;

				// Only a real bool is passed as text; an omitted argument or a number such as 1
				// sends "".
				return Module.CallWorksheetFunction(ADXExcelWorksheetFunction.Rtd,
					"telnorex.iPullTimeRtd",
					null,
					intInterval.ToString(),
					text is bool ? text.ToString() : "") ?? "";
			}

			/// <summary>
			/// Times numTests conversions of the contents range to page content, with its styles when
			/// extractStyle is TRUE.
			/// </summary>
			public static string iRangeTestFusion(object contents, bool extractStyle, int numTests)
			{
				if (IsInFunctionWizard())
					return "";

				var cells = contents as ADXExcelRef;
				if (cells == null)
					return fendenix.Properties.Resources.IPP_XLL_ERROR;

				// Zero or negative counts run the conversion once.
				numTests = Math.Max(1, numTests);
				// The array holds only nulls; it is sized from the reference so the converter sees
				// the same shape as the cells.
				var values = new object[cells.RowLast - cells.RowFirst + 1, cells.ColumnLast - cells.ColumnFirst + 1];
				var watch = System.Diagnostics.Stopwatch.StartNew();
				for (int i = 0; i < numTests; i++)
					Common.Instance.RangeConverter.RangeToIPPContent(values, cells, extractStyle ? cells : null);

				// For example "3 x 10x4 cells: 125 ms" for three runs over a 10-row, 4-column
				// range.
				return $"{numTests} x {values.GetLength(0)}x{values.GetLength(1)} cells: {watch.ElapsedMilliseconds} ms";
			}

			/// <summary>
			/// Inside Find and Replace the wizard flag is ignored, so functions evaluated there run
			/// normally.
			/// </summary>
			private static bool IsInFunctionWizard()
			{
				return Module.IsInFunctionWizard && !IsInFindAndReplace.Check();
			}
		}
	}
}
