// Stand-in of AesString, the decryptor of strings the build hid encrypted in the code (the touch consoles'
// authentication salt, Zalbevan2Device.Configuration.cs). It holds no key and decrypts nothing: it answers "". The
// authentication stays in force, so a touch console (real or stand-in) does not pass it on this machine.
// Compiled into Zalbevan/Zalbevan.csproj with the other hidden-value stand-ins.

using System;

public static class AesString
{
    public static String Decrypt(String cipherText, String key) => "";
}
