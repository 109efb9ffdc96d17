/* Stand-in for the OpenSSL 3 libraries (libcrypto-3-x64.dll, libssl-3-x64.dll) that the vendor
 * SADP runtime needs and HikSadpDiscovery loads before Sadp.dll on x64. The stand-in Sadp.dll
 * uses nothing from them, so each is an empty loadable library built from this file. */
typedef int empty_translation_unit;
