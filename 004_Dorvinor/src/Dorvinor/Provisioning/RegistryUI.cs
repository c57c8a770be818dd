using System;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Dorvinor.Provisioning.EventLog;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning
{
    /// <summary>
    /// The base class for UI elements used with the objects in the RegistryEntry.cs
    /// </summary>
    public abstract class RegistryUI
    {
        public const int TEXTBOX_WIDTH = 225;

        private const string CONTROL_PREFIX = "_PM_";
        private const string TOKEN_SETTING = "$SETTING";

        /// <summary>
        /// Add a setting value to the UI, based on the particular 
        /// RegistryEntry object type to determine which UI control should be
        /// used
        /// </summary>
        /// <param name="oEntry">The Registry Entry that matches this UI control</param>
        /// <param name="oValue"></param>
        /// <param name="oTable">The table to add the control (and associated information) into</param>
        public static void AddSettingToTable(RegistryEntry oEntry,
                                             RegistryValue oValue,
                                             Table oTable)
        {
            // Entries flagged hidden get no row at all, so no control exists for them and they
            // never come back in the form post.
            if ((oEntry.Flags & RegistryFlags.Hidden) == RegistryFlags.Hidden)
            {
                return;
            }

            // Data types without a case here (Int, for example) leave the control null and add
            // no row.
            WebControl oControl = null;
            switch (oEntry.DataType)
            {
                case PMDataType.Bool:

                    CheckBox oCheckBox = new CheckBox();
                    oCheckBox.ID = GetIDFromRegEntry(oEntry);
                    // View state stays off because the control is rebuilt on each request with its
                    // value set from oValue.
                    oCheckBox.EnableViewState = false;    // no need to store state in viewstate
                    oControl = oCheckBox;
                    // Only the exact string "1" counts as checked; any other stored value renders
                    // unchecked.
                    if (oValue != null && oValue.Value == "1")
                    {
                        oCheckBox.Checked = true;
                    }

                    break;

                case PMDataType.Password:
                case PMDataType.String:

                    TextBox oTextBox = new TextBox();
                    oTextBox.ID = GetIDFromRegEntry(oEntry);
                    // View state stays off because the text is reloaded from oValue on each
                    // request.
                    oTextBox.EnableViewState = false;    // no need to store state in viewstate
                    oTextBox.Width = TEXTBOX_WIDTH;
                    oControl = oTextBox;

                    // if its a password entry field, make it a password text box
                    if (oEntry.DataType == PMDataType.Password)
                    {
                        // Password mode does not render the stored text back to the browser, so a
                        // secret field can come back empty on post.
                        oTextBox.TextMode = TextBoxMode.Password;
                    }

                    if (oValue != null)
                    {
                        oTextBox.Text = oValue.Value;

                    }

                    break;
            }

            if (oControl != null)
            {
                AddSettingToTable(oEntry, oControl, oTable);
            }
        }

        /// <summary>
        /// Add a new setting to the UI form.
        /// </summary>
        /// <param name="oEntry">The Registry Enty to which the UI control matches</param>
        /// <param name="oControl">The control that will be displayed to the user to
        /// interface with this part of the settings</param>
        /// <param name="oTable">The Table to add the control added by this method</param>
        public static void AddSettingToTable(RegistryEntry oEntry,
                                             System.Web.UI.Control oControl,
                                             Table oTable)
        {
            TableRow oRow = new TableRow();
            bool bRequired = oEntry.Required;
            string strSpanOpen = "";
            string strStar = "";
            string strSpanClose = "";

            TableCell oCell = new TableCell();
            if (bRequired)
            {
                // Required rows get the star and also wrap the label in the same span, so both
                // cells share the required style.
                strSpanOpen = "<span class=\"required\">";
                strStar = "*";
                strSpanClose = "</span>";
            }
            oCell.Controls.Add(new LiteralControl(strSpanOpen + strStar + strSpanClose));
            // Cell IDs build on the control ID with a suffix, so the cells stay unique per entry
            // within the table.
            oCell.ID = GetIDFromRegEntry(oEntry) + "_star";
            oCell.Font.Bold = true;
            oRow.Cells.Add(oCell);
            oCell = new TableCell();
            oCell.Controls.Add(new LiteralControl(strSpanOpen + oEntry.DisplayName + ":" + strSpanClose));
            oCell.ID = GetIDFromRegEntry(oEntry) + "_lbl";
            oCell.Font.Bold = true;
            oRow.Cells.Add(oCell);
            oCell = new TableCell();
            oCell.Controls.Add(oControl);
            oRow.Cells.Add(oCell);

            // The row goes in before the last existing row, which keeps that last row at the
            // bottom; the table must already hold at least one row or the index is -1.
            oTable.Rows.AddAt(oTable.Rows.Count - 1, oRow);
        }

        /// <summary>
        /// Converts the values from the web control to the registry format
        /// that has also been converted to become Base64 encoded.
        /// </summary>
        /// <remarks>Since many of the registry base UI controls control a specific
        /// Registry Value (such as a CheckBox) then the interface needs to 
        /// also take note of all the other possible valid boolean values for
        /// the data type and make sure that these values all are translated
        /// to the "saved" value.  For example, for a CheckBox (REG_BOOL), the
        /// values that need to be stored is "1" (check), "0" (clear). So if
        /// the RegistryValueCollection has a value of "True", "TRUE", or 
        /// "T", we assume that the user has checked the value to be 
        /// true and will set the value equal to the Bool.True.  This will only
        /// be forced when the value that is returned from the webpage, is a
        /// value that is checked or marked as true.  Since WinForms sends back
        /// a different set of values, this accounts for that fact.
        /// </remarks>
        /// <param name="entries"></param>
        /// <param name="values"></param>
        public static void ConvertHtmlToRegistryDataTypes(RegistryEntryCollection entries, RegistryValueCollection values)
        {
            // A null entry list leaves values untouched, but a null values collection with entries
            // present would throw on FindByEntry.
            if (entries == null) { return; }
            foreach (RegistryEntry oEntry in entries)
            {
                RegistryValue oValue = values.FindByEntry(oEntry);
                switch (oEntry.DataType)
                {
                    // Only Bool entries are normalised; all other types keep the posted value as
                    // it is.
                    case PMDataType.Bool:
                        if (oValue != null)
                        {
                            // A posted checkbox only appears in the form when checked, so a
                            // present value of any text means checked and becomes "1".
                            oValue.Value = "1";
                        }
                        else
                        {
                            // we need to create it since using GetRegistryValues
                            // would not consider this to be a valid check value
                            // and would only send back a listing of True values
                            oValue = new RegistryValue(oEntry.RegPath + "\\" + oEntry.RegName, "0");
                            // An absent checkbox means cleared, so an explicit "0" is added to
                            // make the save overwrite a previous "1".
                            values.Add(oValue);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Convert a condent RegistryEntry object into a HTML/ASP.NET Id tag.
        /// </summary>
        /// <remarks>Normally, these tags are going to be used on
        /// an HTML FORM where you could validate using POST.  This parsing
        /// mechanism would be used to parse the retrieved values back
        /// into the entries.  This method handles creation of the ID strings.
        /// </remarks>
        /// <param name="oEntry">The entry that needs a tag Id that makes sense
        /// and can be resolved back into the same registry path</param>
        /// <returns></returns>
        public static string GetIDFromRegEntry(RegistryEntry oEntry)
        {
            // The path backslashes become underscores, e.g. path "A\B" and name "C" give
            // "_PM_A_B_C"; an underscore of the path or name is doubled, e.g. "A_B" gives "A__B".
            return CONTROL_PREFIX + oEntry.RegPath.Replace("_","__").Replace("\\","_") + "_" + oEntry.RegName.Replace("_","__");
        }

        /// <summary>
        /// Convert a control name back into a pathname.
        /// </summary>
        /// <remarks>Certain control properties are limited to what
        /// choices can be represented by them (such as a control name
        /// or other aspects of a web control).  To overcome this when
        /// pairing up registry setting data with web controls, a series
        /// of translations will convert between the two forms of Id
        /// mechanisms.</remarks>
        /// <param name="strControlName">The control Id to convert into
        /// a registry object path</param>
        /// <returns></returns>
        private static string GetPathFromID(string strControlName)
        {
            // The prefix is searched anywhere in the key, so naming-container prefixes that
            // ASP.NET puts before the ID are skipped.
            int index = strControlName.IndexOf(CONTROL_PREFIX);
            if (index < 0)
            {
                // An empty result tells the caller the form key is not a setting control.
                return "";
            }

            string strResult = strControlName.Substring(index + CONTROL_PREFIX.Length);
            // A doubled underscore turns back into one underscore and every other underscore into
            // a backslash, e.g. "_PM_A_B__C" gives "A\B_C".
            strResult = strResult.Replace("__", "\0").Replace("_", "\\").Replace("\0", "_");

            return strResult;
        }


        /// <summary>
        /// Return all available Schema nodes for all settings (e.g. the
        /// SAML2 node, the IAA node, etc). This method can only be called
        /// after the logon method has been called.
        /// </summary>
        /// <returns>An Entry collection of all schema entries</returns>
        public static RegistryNodeCollection GetRegistrySchema(ConsoleLogon logon, out string strMsg)
        {
            strMsg = string.Empty;

            // Returns the shared instance without contacting the service once it is initialised;
            // this method does not set that state itself.
            if (RegistryNodeCollection.IsInitialized)
            {
                // if schema has already been initialized, don't do it again
                return RegistryNodeCollection.Instance;
            }

            RegistryNodeCollection schemaCollection = null;

            try
            {
                WebServiceProxy proxy = new WebServiceProxy(logon);

                WebResult result = proxy.GetSchema();
                if (result.Success)
                {
                    schemaCollection = (RegistryNodeCollection)result.Object;
                }
                else
                {
                    //something wrong with reading the schema
                    strMsg = result.ErrorMessage;
                }
            }
            catch (Exception exception)
            {
                // Any failure yields a null collection with the message in strMsg, so callers must
                // check for null.
                strMsg = exception.Message;
            }

            return schemaCollection;
        }

        /// <summary>
        /// Get the configured values from the Central Storage system
        /// using the Pass Admin interface.
        /// </summary>
        /// <param name="logon">The object that contains the logon status</param>
        /// <param name="strMsg">used to return a string of any error message</param>
        /// <returns>All current configured settings, or an empty list if failure</returns>
        public static RegistryValueCollection GetRegistryValues(ConsoleLogon logon, out string strMsg)
        {
            // Starts as an empty collection so that a failed call still returns a non-null list.
            RegistryValueCollection entryCollection = new RegistryValueCollection();
            strMsg = string.Empty;

            try
            {
                WebServiceProxy proxy = new WebServiceProxy(logon);

                WebResult result = proxy.GetSettings();
                if (result.Success)
                {
                    entryCollection = (RegistryValueCollection)result.Object;
                }
                else
                {
                    //something wrong with reading the settings
                    strMsg = result.ErrorMessage;
                }
            }
            catch (Exception exception)
            {
                strMsg = exception.Message;
            }

            // return the empty list if no values available
            return entryCollection;
        }

        /// <summary>
        /// Convert a form callback post data into the RegistryValues list. Essentially
        /// extracts key/value pairs by doing a reverse ID conversion for converting
        /// a control name sent by Pass Admin into an appropriate registry path.
        ///
        /// One important property of this method is that it does NOT return an
        /// empty values list if there is no items selected.  This is very different
        /// from the other form of this method because in that case the server send 
        /// an empty list since it has no idea what the client wants to send
        /// over as it doesn't know what the controls are who will need to match
        /// against the returned values.
        /// </summary>
        /// <param name="formData">The dictionary of callback data to convert into
        /// the registry value data expected to be gotten back</param>
        /// <returns>A list of name/value pairs of the current registry settings</returns>
        public static RegistryValueCollection GetRegistryValues(NameValueCollection formData, ConsoleLogon logon, out string strMsg)
        {
            strMsg = string.Empty;

            // With no form data at all, the stored settings are loaded from the service in place
            // of the post.
            if (formData.Count == 0)
            {
               return GetRegistryValues(logon, out strMsg);
            }

            RegistryValueCollection entryCollection = new RegistryValueCollection();

            foreach (string strFormControl in formData.AllKeys)
            {
                string strPath = GetPathFromID(strFormControl);

                // Keys without the control prefix (view state, buttons and the like) are dropped.
                if (strPath != "")
                {
                    RegistryValue oValue = new RegistryValue(strPath, formData[strFormControl]);
                    entryCollection.Add(oValue);
                }
            }

            return entryCollection;
        }


        /// <summary>
        /// Run through a series of validation checks on the web page that is returning data
        /// so that it meets the expectations of the schema.  This method can be used for
        /// simple methods like required checks, validation of entries, and a host of other
        /// useful checks.  This can be called before SaveRegistrySettings so that no
        /// calls are wasted on performing commits of bad values.
        /// </summary>
        /// <param name="nodes">The schema that was used during the generated of the page</param>
        /// <param name="values">The values that was gotten back from the page</param>
        /// <returns>Empty string if it passes validation, or a string which if
        /// non-empty is the error message indicating the reason for the failure</returns>
        public static string ValidatePage(RegistryNodeCollection nodes, RegistryValueCollection values)
        {
            // The first failing value stops the loop, so only one error message is reported per
            // call.
            foreach (RegistryValue oValue in values)
            {
                // basic validation - only validate the following fields
                //    - required fields
                //    - numeric fields

                if (oValue.Value != "")
                {
                    // numeric validation
                    RegistryEntry oEntry = nodes.FindEntry(oValue.Path);
                    // A path that matches no schema entry is not checked, as in the required check
                    // below.
                    if (oEntry != null && oEntry.DataType == PMDataType.Int && (! AdminFrame.IsNumeric(oValue.Value)))
                    {
                        // Process the replacements of token values
                        return LM.GetString("Storage~Error.NumericValue").Replace(TOKEN_SETTING, oEntry.DisplayName);
                    }
                    // A non-empty value skips the required check, since it already satisfies it.
                    continue;
                }

                // required field validation
                RegistryEntry oEntry1 = nodes.FindEntry(oValue.Path);
                // Here a null entry is tolerated, so an empty value for an unknown path passes.
                if (oEntry1 != null && (oEntry1.Flags & RegistryFlags.MustExist) == RegistryFlags.MustExist)
                {
                    // Process the replacements of token values
                    return LM.GetString("Storage~Error.MissingValue").Replace(TOKEN_SETTING, oEntry1.DisplayName);
                }
            }

            return "";
        }

    }
}
