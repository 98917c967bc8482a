/*
 * Holds fixed build data for the launcher as static read-only members: an RSA public key in XML
 * form, a table that maps relative file paths to hexadecimal strings, and a set of further
 * relative paths. The class has no methods and keeps no mutable state, so other code in the
 * program reads these values. Both collections compare paths with ordinal, case-insensitive rules,
 * so "hl.exe" and "HL.EXE" find the same entry, while a path written with backslashes instead of
 * forward slashes does not match.
 */
using System;
using System.Collections.Generic;

namespace PelbeTec
{
    /// <summary>
    /// Static and internal, so it cannot be instantiated and is visible only inside its own
    /// assembly; the two collections are built once, when the type is initialized.
    /// </summary>
    internal static class BuildPolicy
    {
        /// <summary>
        /// As a const, the string is copied into each call site at compile time, so changing it
        /// requires rebuilding the code that reads it. It uses the RSAKeyValue XML layout with only
        /// Modulus and Exponent elements, the public-key form that the .NET RSA FromXmlString
        /// method accepts; with no private parameters, a key loaded from it can verify signatures
        /// or encrypt but cannot sign or decrypt.
        /// </summary>
        internal const string PublicKey =
            "<RSAKeyValue><Modulus>uQ9g9f5wOVKHPDwGu+acRyj7CPfnH6FRFgYEXyQx9kLj+xifa08qcjR2K2ecSAzb7WcqXQhrdnLq+prTiYia6WlsZHbMU4G6YV99uSiSNQrGkdZsc/GCexymWOPL0IgimBygNNHizhrVLRIbVkr2qSEl/gn2etZHyVJa41HnXpjzh7x8mFCoQfZ70l5V+yjFftmThmv++okuOZW/seXnoQtvOio0JJeDAP4v643tHMY6FTCYc0WCVXHBhNeI7gWCtkBqwABvCA33fOZjCQ6bJLiCUKHN2es3HZn0ZUFRm8KB7FMKc9yX2c9g4xgz1V4lpDw7qDgCB5wf5tIcspodGO48hWi8jsdsKX0NlJaqaDybY0Mp7WNTonHALwxt/qJ5o57B63HVw0Ub3hLhSI3yHywZej+QNQqUV2EFRNMVtg9L9SacCEWVHCh+HbJ4Kw5Ww3dMtH1e6f7G5R2clEY746ay2jNXjuRJVRJVBA+jAla0+fsf7mhuvdYhPj8ypLkl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Each key is a path relative to a common root, either a bare file name for top-level
        /// files or a forward-slash path into a subfolder, and each value is 64 hexadecimal
        /// characters, which is 32 bytes when decoded. The field is readonly, but code in the
        /// assembly can still add, remove or replace entries in the dictionary. Because of the
        /// ignore-case comparer, two keys that differ only in case would make Add throw while the
        /// type initializes.
        /// </summary>
        internal static readonly Dictionary<string, string> Core = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        { { "a3dapi.dll", "f05b2eeb851b174ef2b39c4728687915648ae33780a65cdf7f0c7ce99e6a67af" }, { "appcore.dll", "81b7454d56852c41451bc528cb4eef75f36697586c2f0bac203ad222b7699d9b" }, { "avcodec-53.dll", "f5522d2c936de8d53f97a6ec439d8f8391cb50a0bc6008a399f9454c00929d35" }, { "avformat-53.dll", "ac1f83180e07ac2b3d1e6f80f94aee0b2591be13e8a1fe63998cf7f0a9f18f1e" }, { "avutil-51.dll", "84e6875f1869b8cfd73525f0c04f1bf2cf0d0d08b1226f62cfd44ff14fe0345d" }, { "binkawin.asi", "1aba951f3d3de59aec6c3a77133241dac6949dd4b1d158a77b646ad1ec7c5371" }, { "chromehtml.dll", "b2b88a7555e598d5d84957de6e60c66260bd1683e2ef7a0008d17f55ce5bd790" }, { "client_s.dll", "e261507dbfc6252508e8b812bd3e15968100086f15da8cc464d93f597b20217e" }, { "Core.dll", "84ffae87ce9a8bf4dc7522fe0409014cc1c05a0bfebd5c1a6d60c728df9274e6" }, { "crashhandler.dll", "1bc0a8edc93fad86c535f881d5ad61c21c182c4e95bfc0c0ae1df1440fc1caa5" }, { "DemoPlayer.dll", "09d3b7a0e31b41543e7adb918830f79df7a2314ba742b41c434295dd63525473" }, { "engine.dll", "dcdee514ecdf5e800ef1eae00b6402609519ab1813210806aac82f51a6be7ff8" }, { "FileSystem_Stdio.dll", "a08c15c978e037228ea569b0df3f57df91c23db46d18d4d11fa6665d6a7ea36c" }, { "hl.exe", "08ae290d025e3e3000f5264dce450e78d25ba1d931ff10f3e7992addbf44791a" }, { "hw.dll", "e798fbcb909c225e06f1d04a25fe6b2f3c96f549a272cf557007ab315d184544" }, { "icudt.dll", "a20010e097e5a4ae7f7065da7b290cb535d1ef98a6a7cc299a343e26d688aa5d" }, { "libavcodec-57.dll", "3ad814784d7e1abbe9a481b22aee51d2ecbe5a76fcc8e13c67210fa76f7d892c" }, { "libavformat-57.dll", "2725df2a97c2dc2d29f22460d6bd34ad4e8d40c31899092a5db37bf3eef12b24" }, { "libavresample-3.dll", "32ec6aa768a2e28812b1775c47bf059980260676fa865e1bec9de1ab44889fe2" }, { "libavutil-55.dll", "46ca3eb09dc47e39dc5b211cca8fa08557e719ecc927c3703ecdb2a02d9ec8ce" }, { "libcef.dll", "391b7e66004d7845f5caa7d70f106dac7d0b49538954c55601ed7b5985c3d699" }, { "libcurl.dll", "e3265f20be304e7d940ff8b4455da8c444b4085361b23f1e817fe34a1f3e8dc0" }, { "libswscale-4.dll", "e9465b6d5dee3be55bcfb4681c1ada11b2f48c7d0ec93ea53a3ac777c3d68261" }, { "Mss32.dll", "3231d251c8aa4003b3b23196fe849b97c5ea3ac2d3549980e83bceb9078b4cf7" }, { "mssmp3.asi", "dd69f9509a50db36ea6f69f5f572c300dead7f0054801a255feb556e00a453ec" }, { "mssvoice.asi", "e99de0f5e95a70b84596a66aa1af8eb7f20cb9816e1fc67dbdd8f0feab1b26ac" }, { "proxy.dll", "6e082ff27b4dfff59092a70bbc3e6b5f85222f4f4530c9fdf22f2636ec8bb796" }, { "SDL2.dll", "f1be4b46ac46bc9a26ae017c95711e5aedc11ed602908b62eface4e8d2b28aba" }, { "steam_api.dll", "1b73448aeea20f15d426bd13014b1232f365e9929b3af62dbdc454a753ec7f86" }, { "sw.dll", "b50eef91507650c142fb81b2c56d703f2a1db3e0eb17b0219a0bafaa2c74e773" }, { "swds.dll", "7fec16f526ece06dcdbbab2a47747014b147d7d8ea45ee700c5a7a706320d05b" }, { "tier0.dll", "55e64559ba6acc4c0efc3bef92382714a6b9b8a4bd4696e8c920e709c803b250" }, { "tier0_c.dll", "33c409d92f82eda215b6330e1c52b5718e72b0975f3a40c95e7b84052ba20c6f" }, { "tier0_d.dll", "6926db115572a32d39ca4e9abaecdd32b97a1f9f647c9d03310d408781905abb" }, { "updater.exe", "9cc441119babff6e8028ccb9ea39dc93f6365ff159f252049b76b29ad52fd5a3" }, { "vgui.dll", "3e9ef8a28a080d4ca1c6d1418a7a4ccdf1af10788c22065a7be994190d01dccc" }, { "vgui2.dll", "20cece7b3ba26e1ad0256a20191e90c94b322b720e3ef4eb7b3b8deede4e8615" }, { "video.dll", "2523e2b65cf0f69fd2c442be8df81898fb667c004a1840f1ed022b440425d039" }, { "vstdlib.dll", "f8ce56ba4d4a0a8c1192d31736b4420efe0b8efcdb39805203e0344f290b3b04" }, { "vstdlib_d.dll", "ca4e31e7e7706be102230b8aeba5385e085a4dbea29c0ce352a134c4fd50bf8b" }, { "cstrike/cl_dlls/client.dll", "e367281c9900ca688beadaee50418785abe4da8e0ee3234ee9fbda7ed3fca61b" }, { "cstrike/dlls/mp.dll", "099d372689e80ace4a29a5c88aeef0f0fde4ad1e853d712491ec887970c6a625" }, { "platform/servers/ServerBrowser.dll", "81dbd5c48fee9517efa7ee649e8c88a420382a333227c40a7127c18aec7d8ccd" }, { "valve/cl_dlls/GameUI.dll", "badbd8acff9e20bc3e95fa2dca2915e1c35d6f4380610c7c9143ae7bfedb24b9" }, { "valve/cl_dlls/particleman.dll", "efe9673812f2603612679327ac2312cdca68317821d977f8986174e6dd062bdf" } };

        /// <summary>
        /// Paths use the same relative, forward-slash form as the keys of Core but carry no hex
        /// value, and none of them also appears in Core. Unlike the dictionary, a duplicate here
        /// that differs only in case is dropped without an error.
        /// </summary>
        internal static readonly HashSet<string> Owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "norneren/CHANGELOG.txt", "norneren/NOTICE.txt", "norneren/assets/norneren.ico", "norneren/assets/background.png", "norneren/assets/logo.png", "norneren/version.json", "cstrike/resource/GameMenu.res", "cstrike/resource/background/800_1_a_loading.tga", "cstrike/resource/background/800_1_b_loading.tga", "cstrike/resource/background/800_1_c_loading.tga", "cstrike/resource/background/800_1_d_loading.tga", "cstrike/resource/background/800_2_a_loading.tga", "cstrike/resource/background/800_2_b_loading.tga", "cstrike/resource/background/800_2_c_loading.tga", "cstrike/resource/background/800_2_d_loading.tga", "cstrike/resource/background/800_3_a_loading.tga", "cstrike/resource/background/800_3_b_loading.tga", "cstrike/resource/background/800_3_c_loading.tga", "cstrike/resource/background/800_3_d_loading.tga", "cstrike_russian/resource/GameMenu.res", "platform/resource/TrackerScheme.res", "platform/servers/DialogServerBrowser.res", "platform/servers/serverbrowser_english.txt", "platform/servers/serverbrowser_russian.txt", "valve/resource/ClientScheme.res" };
    }
}
