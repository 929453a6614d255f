namespace EraApiWrapper
{
    // state of the ServerApi library: true once loaded and initialised by G2_Native.era_init_lib, false after era_deinit_lib
    public static class G2_LoadLibrary
    {
        public static bool loaded = false;
    }
}
