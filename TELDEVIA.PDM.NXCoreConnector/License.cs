/*
 * Checks the product license once per process through a wrapper assembly that is loaded from the
 * startup directory and called by reflection. The singleton runs Check lazily from LicenseChecked.
 * Check loads the wrapper, initializes it, sets the vendor key and verify procedure, then frees
 * and allocates one module, throwing an exception for any failure on the way.
 */
using System;
using System.Reflection;
using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.NXCoreConnector
{
    public class License
    {
        /// <summary>
        /// Eagerly created singleton; the private constructor allows no other instance.
        /// </summary>
        static readonly License LicenseInstance =
            new License();

        private License() { }

        public static License Instance
        {
            get
            {
                return LicenseInstance;
            }
        }

        private bool licenseChecked;

        /// <summary>
        /// Check either returns true or throws, so only a success is cached. After an exception,
        /// the next read runs the whole check again.
        /// </summary>
        public bool LicenseChecked
        {
            get
            {
                if (!licenseChecked)
                {
                    licenseChecked = Check();
                }
                return licenseChecked;
            }
        }

        private System.Reflection.Assembly GetLicenseWrapperAssembly()
        {
            // The wrapper is expected directly in Settings.Instance.StartupDir.
            string sJobDir = Settings.Instance.StartupDir.ToString() + "\\";
            Assembly assembly = null;

            try
            {
                if (Environment.Is64BitProcess)
                {
                    assembly = System.Reflection.Assembly.LoadFile(sJobDir + "TELDEVIA.PDM.MnWrapperx64.dll");
                }
                else
                {
                    // Only a 64-bit wrapper is loaded. This exception is caught just below, like
                    // any load failure, so the method returns null and Check then throws
                    // "MnWrapper not available".
                    throw new Exception("Win32 is not supported!");
                }
            }
            catch (Exception ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'", 1);
                Message.Log(ex.StackTrace, 1);
            }

            return assembly;
        }

        private bool Check()
        {
            Assembly assembly = GetLicenseWrapperAssembly();
            object dynMnWrapper = null;
            System.Type CMyDoor = null;
            object[] dummyParamsSetKeys = null;

            if (null == assembly)
            {
                throw new Exception("PDM Workbench NX: MnWrapper not available.");
            }
            // The member names below are resolved only at run time; a name the wrapper lacks makes
            // InvokeMember throw.
            dynMnWrapper = assembly.CreateInstance("TSIPDMMnWrapper.Class1");

            if (dynMnWrapper == null)
            {
                throw new Exception("PDM Workbench NX: Instanciation error MnWrapper.");
            }

            CMyDoor = dynMnWrapper.GetType();

            if (null == CMyDoor)
            {
                throw new Exception("PDM Workbench NX: Instanciation error MnWrapper.");
            }

            // Init
            int n = (int)CMyDoor.InvokeMember("licenseInit_w", BindingFlags.InvokeMethod,
                                              null, dynMnWrapper, null);
            // A nonzero init result first calls the wrapper's error routine with -1 and then
            // throws. The value that routine returns is not used.
            if (0 != n)
            {
                dummyParamsSetKeys = new object[] { -1 };
                n = (int)CMyDoor.InvokeMember("licenseError_w", BindingFlags.InvokeMethod,
                                              null, dynMnWrapper, dummyParamsSetKeys);
                throw new Exception("PDM Workbench NX: License init failed.");
            }

            // Vendor key
            dummyParamsSetKeys = new object[] { "<VENDOR_KEY>" };
            CMyDoor.InvokeMember("licenseSetVendorKey_w", BindingFlags.InvokeMethod,
                                 null, dynMnWrapper, dummyParamsSetKeys);
            // Verify proc.
            CMyDoor.InvokeMember("licenseSetVerifyProc_w", BindingFlags.InvokeMethod,
                                 null, dynMnWrapper, null);

            // License modules
            int nModule = 1040;
            object[] dummyParams = new object[] { nModule };
            // The module is freed and then allocated, using the same argument array for both
            // calls.
            CMyDoor.InvokeMember("licenseFree_w", BindingFlags.InvokeMethod,
                                 null, dynMnWrapper, dummyParams);
            n = (int)CMyDoor.InvokeMember("licenseAlloc_w", BindingFlags.InvokeMethod,
                                          null, dynMnWrapper, dummyParams);
            // An allocation result of 0 means success; 1 to 6 are reported with the specific
            // messages below, and any other nonzero value gets the general failure message.
            switch (n)
            {
                case 1:
                    throw new Exception("PDM Workbench NX: No more licenses for this module available.");
                case 2:
                    throw new Exception("PDM Workbench NX: License of this module has expired.");
                case 3:
                    throw new Exception("PDM Workbench NX: Module not licensed.");
                case 4:
                    throw new Exception("PDM Workbench NX: LLD-time abd GLD-time different.");
                case 5:
                    throw new Exception("PDM Workbench NX: No connection to LLD.");
                case 6:
                    throw new Exception("PDM Workbench NX: No connection to GLD.");
                default:
                    if (0 != n)
                    {
                        throw new Exception("PDM Workbench NX: License allocation failed.");
                    }
                    break;
            }
            return true;
        }
    }
}
