/*
 * Reads an instruction's status from a response document. ProcessResponse looks up the state,
 * result, description and modified attributes by XPath. It copies each one it finds into a field
 * and into a Hashtable, and it also parses the modified time. Before ProcessResponse runs, the
 * properties return empty strings and NO_DATE. Because the Hashtable uses Add, a second call on
 * the same object throws if it finds an attribute that is already stored.
 */
using System;
using System.Collections;
using System.Xml;

using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning
{
    /// <summary>
    /// Represents status(es) of an Instruction that the Console has received from AgentDirector.
    /// </summary>
    public class Status
    {
        #region Static Members
#pragma warning disable 0067
        /// <summary>
        /// These names serve both as the name filter in the XPath strings below and as the keys of
        /// responseAttributes.
        /// </summary>
        private static string RESULT_CODE = "Result";
        private static string RESULT_DESCRIPTION = "Description";
        private static string OPERATION_STATE = "InstructionState";
        private static string MODIFIED = "Modified";

        /// <summary>
        /// Each path selects the value child of an attr element anywhere in the document whose name
        /// attribute matches. SelectSingleNode takes only the first match.
        /// </summary>
        private static string XPATH_INSTRUCTION_RESULT_VALUE = "//attr[@name='" + RESULT_CODE + "']/value";
        private static string XPATH_INSTRUCTION_RESULT_DESCRIPTION_VALUE = "//attr[@name='" + RESULT_DESCRIPTION + "']/value";
        private static string XPATH_INSTRUCTION_OPERATION_STATE_VALUE = "//attr[@name='" + OPERATION_STATE + "']/value";

        private static string XPATH_INSTRUCTION_MODIFIED_VALUE = "//attr[@name='" + MODIFIED + "']/value";
#pragma warning restore 0067
        #endregion

        private string instructionState;
        private string instructionResult;
        private string instructionDescription;
        private string instructionModified;

        /// <summary>
        /// Holds only the attributes that were found, keyed by the attribute-name constants above,
        /// with their raw text as values.
        /// </summary>
        protected Hashtable responseAttributes;

        /// <summary>
        /// The parsed form of instructionModified. It stays NO_DATE when the attribute is missing
        /// or its text cannot be parsed.
        /// </summary>
        private DateTime TimeModified;

        public Status()
        {
            instructionState = String.Empty;
            instructionResult = String.Empty;
            instructionDescription = String.Empty;
            // Unlike the other fields, this starts as NO_DATE rendered as a short date string in
            // the current culture, not as an empty string.
            instructionModified = VALUE.NO_DATE.ToShortDateString();
            responseAttributes = new Hashtable();
            TimeModified = VALUE.NO_DATE;
        }

        /// <summary>
        /// Reads the state, result, description and modified time from the response document.
        /// </summary>
        public void ProcessResponse(XmlDocument xmlDoc)
        {
            XmlNode xmlNode;

            // Process the instruction state xml node
            xmlNode = xmlDoc.SelectSingleNode(XPATH_INSTRUCTION_OPERATION_STATE_VALUE);

            // A node that is missing leaves both the field and the Hashtable untouched, so the
            // earlier value remains.
            if (xmlNode != null)
            {
                this.instructionState = xmlNode.InnerText;
                this.responseAttributes.Add(OPERATION_STATE, this.instructionState);
            }

            // Process the result xml node
            xmlNode = xmlDoc.SelectSingleNode(XPATH_INSTRUCTION_RESULT_VALUE);

            if (xmlNode != null)
            {
                this.instructionResult = xmlNode.InnerText;
                this.responseAttributes.Add(RESULT_CODE, this.instructionResult);
            }

            // Process the description xml node
            xmlNode = xmlDoc.SelectSingleNode(XPATH_INSTRUCTION_RESULT_DESCRIPTION_VALUE);
            if (xmlNode != null)
            {
                this.instructionDescription = xmlNode.InnerText;
                this.responseAttributes.Add(RESULT_DESCRIPTION, this.instructionDescription);
            }

            // Process the modified xml node
            xmlNode = xmlDoc.SelectSingleNode(XPATH_INSTRUCTION_MODIFIED_VALUE);
            if (xmlNode != null)
            {
                this.instructionModified = xmlNode.InnerText;
                // The raw text is stored before parsing, so it is kept even when parsing fails.
                this.responseAttributes.Add(MODIFIED, this.instructionModified);
                try
                {
                    // The "u" pattern needs year-month-day and hour:minute:second separated by a
                    // space and ending in Z. Any other text throws, and the catch turns that into
                    // NO_DATE.
                    this.TimeModified = DateTime.ParseExact(this.instructionModified, "u", null);
                }
                catch
                {
                    this.TimeModified = VALUE.NO_DATE;
                }
            }
        }

        public string InstructionState
        {
            get
            {
                return instructionState;
            }
        }

        public string InstructionResult
        {
            get
            {
                return instructionResult;
            }
        }

        public string InstructionDescription
        {
            get
            {
                return instructionDescription;
            }
        }

        /// <summary>
        /// Gets the last ModifiedTime of this Instuction.
        /// </summary>
        /// <remarks>
        /// This value does not exist prior to AD 6.1.3.2.
        /// </remarks>
        public DateTime Modified
        {
            get
            {
                // Returns the parsed time rather than the raw string.
                return TimeModified;
            }
        }
    }
}
