/*
 * Describes one link to a digital or paper issue, and derives the display text and tooltip from
 * its Digital flag and name.
 */
using System;

namespace MdcuCompanion.Model
{
    public sealed class IssueLinkVM
    {
        private const String DigitalPrefix = "(d) ";
        private const String PrintPrefix = "(p) ";
        private const String ToolTipBaseDigital = "Digital issue, see more infos on Marvel.com.";
        private const String ToolTipBasePrint = "Paper issue, see more infos on Marvel.com.";

        /// <summary>
        /// Gets the url.
        /// </summary>
        public String Url
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public String Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets whether the link is to the digital or paper issue.
        /// </summary>
        public bool Digital
        {
            get;
            set;
        }

        public String FullName
        {
            // The prefix is "(d) " for digital links and "(p) " for paper ones, so the kind shows
            // before the name.
            get { return Prefix + Name; }
        }

        public String Prefix
        {
            get { return Digital ? DigitalPrefix : PrintPrefix; }
        }

        public String ToolTip
        {
            get
            {
                String s = Digital ? ToolTipBaseDigital : ToolTipBasePrint;
                // The name is added on a new line only when it is longer than 30 characters, e.g.
                // a 31-character name gives the base text, a CRLF and the name.
                return Name.Length <= 30 ? s : s + "\r\n" + Name;
            }
        }
    }
}
