// Stand-in for the host framework's DFx hooks service. It is not the real host.
using System;
using System.Collections.Generic;

namespace Intel.DAL.Services.DfxHooks
{
    /// <summary>
    /// A parameter value of a DFx hook.
    /// </summary>
    [Serializable]
    public class DfxValue
    {
        /// <summary>
        /// A value from its text ("true"/"false" or a number, non-zero meaning true).
        /// </summary>
        public DfxValue(string text)
        {
            Text = text;
        }

        /// <summary>
        /// The value as given.
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// The value as a flag.
        /// </summary>
        public bool Value
        {
            get
            {
                bool flag;
                ulong number;
                if (Boolean.TryParse(Text, out flag))
                {
                    return flag;
                }
                return UInt64.TryParse(Text, out number) && number != 0;
            }
        }

        /// <summary>
        /// The value's text.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }
}
