/*
 * Event arguments holding an integer result that handlers can read and overwrite; ProcessRunner
 * returns whatever value is left in it after raising its completion event.
 */
using System;

namespace Brimerel.Distribution.Helper
{
    internal class ResultEventArgs : EventArgs
    {
        #region Constructors

        internal ResultEventArgs(int result)
        {
            Result = result;
        }

        #endregion

        #region Properties

        internal int Result { get; set; }

        #endregion
    }
}
