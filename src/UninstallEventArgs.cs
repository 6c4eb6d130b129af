/*
 * Result event arguments that also carry a product code. The constructor rejects a null, empty or
 * whitespace code with ArgumentException, and only the class itself can change the code
 * afterwards.
 */
using System;

namespace Brimerel.Distribution.Helper
{
    internal class UninstallEventArgs : ResultEventArgs
    {
        #region Constructors

        internal UninstallEventArgs(string productCode, int result)
            : base(result)
        {
            if (string.IsNullOrWhiteSpace(productCode)) { throw new ArgumentException("productCode"); }

            ProductCode = productCode;
        }

        #endregion

        #region Properties

        internal string ProductCode { get; private set; }

        #endregion
    }
}
