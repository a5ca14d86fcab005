using System;
using System.Runtime.InteropServices;
using System.Security;

namespace DaldaRa
{
    /// <summary>
    /// Dispatch-based settings interface. Settings are chosen by name, and names are marshalled as
    /// ANSI BSTRs.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    interface IAC3Config
    {
        [PreserveSig]
        int is_ok();

        [PreserveSig]
        int get_bool([MarshalAs(UnmanagedType.AnsiBStr)] string name, [In, Out] ref bool value);

        [PreserveSig]
        int get_int32([MarshalAs(UnmanagedType.AnsiBStr)] string name, out int value);

        [PreserveSig]
        int get_float([MarshalAs(UnmanagedType.AnsiBStr)] string name, out double value);

        /// <summary>
        /// The caller supplies the buffer and passes its size separately.
        /// </summary>
        [PreserveSig]
        int get_text([MarshalAs(UnmanagedType.AnsiBStr)] string name, char[] value, int size);

        [PreserveSig]
        int set_bool([MarshalAs(UnmanagedType.AnsiBStr)] string name, bool value);

        [PreserveSig]
        int set_int32([MarshalAs(UnmanagedType.AnsiBStr)] string name, int value);

        [PreserveSig]
        int set_float([MarshalAs(UnmanagedType.AnsiBStr)] string name, double value);

        [PreserveSig]
        int set_text([MarshalAs(UnmanagedType.AnsiBStr)] string name, char[] value);
    }
 
    /// <summary>
    /// Imported COM interface of the filter. PreserveSig makes each method return its HRESULT
    /// instead of throwing, so callers must check results.
    /// </summary>
    [ComImport, 
    Guid("e4539501-c609-46ea-ad2a-0e9700245683"), SuppressUnmanagedCodeSecurity,
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAC3Filter
    {
 	    /// <summary>
        /// Gets and/or sets the tray property. TRAY accessor.
	    /// </summary>
        [PreserveSig]
        int get_tray(out bool tray);

        [PreserveSig]
        int set_tray(bool tray);
 	    /// <summary>
        /// Gets and/or sets the reinit property. REINIT accessor. Values are 0, 44100, 48000. 
	    /// </summary>
        [PreserveSig]
        int get_reinit(out int reinit);

        [PreserveSig]
        int set_reinit(int reinit);

	    /// <summary>
        /// Gets and/or sets the spdif_no_pcm property. SPDIF_NO_PCM accessor. 
	    /// </summary>
        [PreserveSig]
        int get_spdif_no_pcm(out bool spdif_no_pcm);

        [PreserveSig]
        int set_spdif_no_pcm(bool spdif_no_pcm); 
 
	    /// <summary>
        /// Gets the playback_time property. PLAYBACK_TIME accessor. 
	    /// </summary>
        [PreserveSig]
        int get_playback_time(ref double time);

	    /// <summary>
        /// Gets the cpu_usage property. CPU_USAGE accessor. 
	    /// </summary>
        [PreserveSig]
        int get_cpu_usage(out double cpu_usage);

	    /// <summary>
        /// Gets the env property. ENV accessor. 
	    /// </summary>
        [PreserveSig]
        int get_env(char[] buf, uint size);

        /// <summary>
        /// configure and save both work through an IAC3Config object passed in by the caller.
        /// </summary>
        [PreserveSig]
        int configure([MarshalAs(UnmanagedType.Interface)]IAC3Config ac3Config);

        [PreserveSig]
        int save([MarshalAs(UnmanagedType.Interface)]IAC3Config ac3Config);
    }
}
