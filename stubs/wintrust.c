/*
 * Stand-in for Windows' Wintrust.dll, built by stubs.targets as libWintrust.dll.so so that
 * DllImport("Wintrust.dll") finds it on Linux. No file on this machine carries an Authenticode
 * signature, so WinVerifyTrust always answers TRUST_E_NOSIGNATURE and never 0 (trusted).
 */
#include <stdint.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u

uint32_t WinVerifyTrust(void *window, void *actionId, void *trustData)
{
    return TRUST_E_NOSIGNATURE;
}
