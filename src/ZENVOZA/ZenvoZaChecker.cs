/*
 * IChecker whose corporation, product and additional checks each return false whatever they are
 * given; the plugin exposes one through its Checker property.
 */
using Intel.Unite.Common.Logging;
using Intel.Unite.Windows.Core.Context;
using Intel.Unite.Windows.Core.VproAndPlatformCheck;
using System.Collections.Generic;
using Intel.Unite.Common.Extensions;

namespace Intel.Unite.PlatformCheck
{
    internal class ZenvoZaChecker : IChecker
    {
        private readonly CoreRuntimeContext _coreRuntimeContext;

        public ZenvoZaChecker(CoreRuntimeContext coreRuntimeContext)
        {
            
        }

        public bool CheckCorporation(string corp)
        {
            return false;
        }

        /// <summary>
        /// Returns false for every input, including an empty or null list, as the other two checks
        /// do.
        /// </summary>
        public bool CheckProduct(List<string> products)
        {
            return false;
        }

        public bool AdditionalCheck(List<string> items)
        {
            return false;
        }
    }
}
