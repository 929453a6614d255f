/*
 * Declares the native ServerApi entry points and wraps initialisation so that a missing library or
 * entry point becomes an error code instead of an exception. A successful init is recorded in
 * G2_LoadLibrary.loaded. era_deinit_lib only calls into the library while that flag is set, and it
 * clears the flag first. ERARequest sends requests through era_process_request and hands each
 * reply pointer back to era_free.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EraApiWrapper
{
    // ESET's ServerApi library (ServerApi.dll; on Mono mapped to libServerApi.so by EraApiWrapper.dll.config)
    // every request is a JSON document {"<request name>": {<properties>}}, every reply one as well
    public static class G2_Native
    {
        /// <summary>
        /// Private and bound through EntryPoint, so callers go through the wrapper below, which
        /// catches load failures.
        /// </summary>
        [DllImport("ServerApi.dll", EntryPoint = "era_init_lib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ServerApi_era_init_lib();

        [DllImport("ServerApi.dll", EntryPoint = "era_deinit_lib", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ServerApi_era_deinit_lib();

        /// <summary>
        /// CharSet.Ansi marshals the request as a single-byte ANSI string, so characters outside
        /// the system code page may be replaced.
        /// </summary>
        [DllImport("ServerApi.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int era_process_request(string request, out IntPtr response);

        [DllImport("ServerApi.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void era_free(IntPtr response);

        // loads and initialises the library, G2_SERVER_API_FAILED_TO_LOAD when it cannot be loaded
        public static int era_init_lib()
        {
            int result;
            try
            {
                result = ServerApi_era_init_lib();
            }
            catch (DllNotFoundException)
            {
                // This exception arises on the first call, when the runtime resolves the import;
                // loaded is left unchanged.
                return Errors.ErrorCodes.G2_SERVER_API_FAILED_TO_LOAD;
            }
            catch (EntryPointNotFoundException)
            {
                return Errors.ErrorCodes.G2_SERVER_API_FAILED_TO_LOAD;
            }

            G2_LoadLibrary.loaded = result == Errors.ErrorCodes.ERA_SUCCESS;
            return result;
        }

        public static int era_deinit_lib()
        {
            if (!G2_LoadLibrary.loaded)
                return Errors.ErrorCodes.ERA_SUCCESS;

            // Cleared before the native call, so even a failing deinit leaves the flag false, and
            // a second call returns success without calling in.
            G2_LoadLibrary.loaded = false;
            return ServerApi_era_deinit_lib();
        }

        public static class Errors
        {
            public static class ErrorCodes
            {
                public const int ERA_SUCCESS = 0;
                public const int ERA_ERROR = 1;
                public const int G2_SERVER_API_FAILED_TO_LOAD = -1;
            }

            public static readonly Dictionary<int, string> ErrorDescriptions = new Dictionary<int, string>()
            {
                { ErrorCodes.ERA_SUCCESS, "Success" },
                { ErrorCodes.ERA_ERROR, "ServerApi request failed" },
                { ErrorCodes.G2_SERVER_API_FAILED_TO_LOAD, "ServerApi library could not be loaded" }
            };
        }
    }
}
