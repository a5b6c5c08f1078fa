/*
 * Stores named string settings under one registry key and reads them back, in either
 * HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE depending on a per-instance flag. Every property goes
 * through GetValor and SetValor, and each call opens and closes the key. The A3ERP and ICS
 * passwords are stored RSA-encrypted and Base64-encoded with the key pair held in this class. The
 * A3ERP password is decrypted once and then cached in memory. setUsarCurrentUser has to be called
 * before the first read or write for values to come from the current user's hive.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace A3Bridge
{
    public class Parametros
    {
        /// <summary>
        /// Path relative to the chosen hive, and the default claveRegistro for GetValor, SetValor
        /// and getValorInt.
        /// </summary>
        private const string CLAVE_REGISTRO = @"SOFTWARE\ICS\A3Bridge";
        /// <summary>
        /// False selects HKEY_LOCAL_MACHINE; the flag applies to every later GetValor and SetValor
        /// call on this instance.
        /// </summary>
        private bool usar_current_user = false;
        /// <summary>
        /// Cache of the decrypted A3ERP password; an empty string means not loaded, so an empty
        /// password is looked up in the registry again on every read.
        /// </summary>
        private string password_a3erp = "";

        /// <summary>
        /// Public half of the key pair in .NET XML form, imported by Encryption.
        /// </summary>
        private const String PUBLIC_KEY =
 "<RSAKeyValue><Modulus>kQ+KSY81dhTn3JIWV89nXmhDXijEW9C0Z65zFbpevGR9BRhgbgL3hhBCqYS+TX7PyZ4ERPZqF7Ht1eX0av5/R+RBVCddhAGeOUc5zzEVCk4WEYJjduchRzAs1ziijgIJRVGh6ZJXLCLqNck7rhlZket8SUr8gcWb7PIgPba3YGE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Carries the same modulus as PUBLIC_KEY plus the private parameters, so Decryption can
        /// reverse what Encryption produces.
        /// </summary>
        private const String PRIVATE_KEY =
 "<RSAKeyValue><Modulus>kQ+KSY81dhTn3JIWV89nXmhDXijEW9C0Z65zFbpevGR9BRhgbgL3hhBCqYS+TX7PyZ4ERPZqF7Ht1eX0av5/R+RBVCddhAGeOUc5zzEVCk4WEYJjduchRzAs1ziijgIJRVGh6ZJXLCLqNck7rhlZket8SUr8gcWb7PIgPba3YGE=</Modulus><Exponent>AQAB</Exponent><P>z1q3LnSsI3PxBuYS1lltbKf4iISf8w0o8zIUob2vP2QcTwhesMl9uOoHvvQvHRByLymRXZjVw+IHManX9YJW0Q==</P><Q>sxeX6/IlakjrVduzYBph6AkM1lZWOk2lbUDcjeuteQtqC71xBH/MZSRNESvQm94OU1wS7ZOTqzf62gdE7hX0kQ==</Q><DP>twrwm+zYrG9D/QAK7veAliNtTS4ueINMe+rgtarZ0g7Qwp+z30HvXtYRQmsSUAjdk26RaVtqkQGtshSplIubkQ==</DP><DQ>np0HvT1hq8dXPlxtenEDQ1k4mGAw0ERSffeTHtKbefgE/M7UWLLDGNTUuJ+Ai3tYXrXOQcGRaHQU5KLJhr/FMQ==</DQ><InverseQ>yFV9YwlDhXHm/V0PvKzznQf5bx6wk5plFCCFZLyfMzcE9QiZV0/pHE0k7BTgMOit1xgmiDLyWq/ZTamcOwlyXg==</InverseQ><D>MzCPtUujKwtPkwe+eLhJGwiiFV0/hcMNlrT6CcXd3o97isvCY7AKVzXvwFCGs2Q3wUdQ7GEkqT3x1xSx/vvWQCkN3BNqDylTcu2O9GQ1d1FA9lqntf1Y65MqX+H0xg7aAYitvTbDymm6ihZ+TTfbMKaguzNG5P/KEvHEb4nxIwE=</D></RSAKeyValue>";

        /// <summary>
        /// Encrypts with the public key only; with DoOAEPPadding false this is PKCS#1 v1.5, which
        /// accepts at most the modulus length in bytes minus 11, and longer input raises
        /// CryptographicException.
        /// </summary>
        public static byte[] Encryption(byte[] Data, bool DoOAEPPadding)
        {
            try
            {
                byte[] encryptedData;
                //Create a new instance of RSACryptoServiceProvider.
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
                {

                    //Import the RSA Key information. This only needs
                    //toinclude the public key information.
                    RSA.FromXmlString(PUBLIC_KEY);

                    //Encrypt the passed byte array and specify OAEP padding.  
                    //OAEP padding is only available on Microsoft Windows XP or
                    //later.  
                    encryptedData = RSA.Encrypt(Data, DoOAEPPadding);
                }
                return encryptedData;
            }
            //Catch and display a CryptographicException  
            //to the console.
            catch (CryptographicException e)
            {
                // The failure goes to the console only, not to the application's log window.
                Console.WriteLine(e.Message);

                // Null is the failure signal that callers receive.
                return null;
            }
        }

        /// <summary>
        /// The padding flag must match the one used to encrypt; every caller in this class passes
        /// false. Ciphertext from another key or mode fails and yields null.
        /// </summary>
        public static byte[] Decryption(byte[] Data, bool DoOAEPPadding)
        {
            try
            {
                byte[] decryptedData;
                //Create a new instance of RSACryptoServiceProvider.
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
                {
                    //Import the RSA Key information. This needs
                    //to include the private key information.
                    RSA.FromXmlString(PRIVATE_KEY);
                    //Decrypt the passed byte array and specify OAEP padding.  
                    //OAEP padding is only available on Microsoft Windows XP or
                    //later.
                    decryptedData = RSA.Decrypt(Data, DoOAEPPadding);
                }
                return decryptedData;
            }
            //Catch and display a CryptographicException  
            //to the console.
            catch (CryptographicException e)
            {
                Console.WriteLine(e.ToString());

                return null;
            }

        }
        /// <summary>
        /// Codes for the values stored in TipoConexionICS.
        /// </summary>
        public int CONEXION_DIRECTA { get { return 0; } }
        public int CONEXION_IPFINDER { get { return 1; } }

        /// <summary>
        /// Opens the key writable, creating it if absent, writes the value as a string and closes
        /// it; the default valor of "" blanks the value rather than deleting it.
        /// </summary>
        public void SetValor(string parametro, string valor = "", string claveRegistro = CLAVE_REGISTRO)
        {
            RegistryKey rkAICRegistryParms = null;
            if (usar_current_user)
            {
                // Writable access is needed for SetValue; OpenSubKey returns null when the key
                // does not exist, which is when CreateSubKey is used.
                rkAICRegistryParms = Registry.CurrentUser.OpenSubKey(claveRegistro, true);

                if (rkAICRegistryParms == null)
                {
                    rkAICRegistryParms = Registry.CurrentUser.CreateSubKey(claveRegistro);
                }
            }
            else
            {
                rkAICRegistryParms = Registry.LocalMachine.OpenSubKey(claveRegistro, true);

                if (rkAICRegistryParms == null)
                {
                    rkAICRegistryParms = Registry.LocalMachine.CreateSubKey(claveRegistro);
                }
            }
            // Values are always written as strings, so numeric settings must be parsed back on
            // read.
            rkAICRegistryParms.SetValue(parametro, valor);
            // No handle is kept between calls; each write reopens the key.
            rkAICRegistryParms.Close();
        }
        /// <summary>
        /// Opens read-only; a missing key and a missing value both give "", so callers cannot tell
        /// absent from empty. Non-string registry values are turned into text with ToString.
        /// </summary>
        public string GetValor(string parametro, string claveRegistro = CLAVE_REGISTRO)
        {
            string valor = "";
            RegistryKey rkAICRegistryParms = null;
            if (usar_current_user)
            {
                rkAICRegistryParms = Registry.CurrentUser.OpenSubKey(claveRegistro);
            }
            else
            {
                rkAICRegistryParms = Registry.LocalMachine.OpenSubKey(claveRegistro);
            }
            if (rkAICRegistryParms != null)
            {
                object valorParametro = rkAICRegistryParms.GetValue(parametro);
                if (valorParametro != null) valor = valorParametro.ToString();
                rkAICRegistryParms.Close();
            }
            return valor;
        }
        /// <summary>
        /// Empty maps to 0; any other text goes through int.Parse, which throws on non-numeric text
        /// or values outside the int range.
        /// </summary>
        public int getValorInt(string parametro, string claveRegistro = CLAVE_REGISTRO)
        {
            string sValor = GetValor(parametro, claveRegistro);
            if (sValor == "")
                return 0;
            else
                return int.Parse(sValor);
        }
        /// <summary>
        /// Only changes where later calls read and write; it neither copies existing values nor
        /// clears the cached A3ERP password.
        /// </summary>
        public void setUsarCurrentUser(bool current_user)
        {
            usar_current_user = current_user;
        }
        public bool getUsarCurrentUser()
        {
            return usar_current_user;
        }
        public string UserA3ERP
        {
            get { return GetValor("UserA3ERP", CLAVE_REGISTRO); }
            set { SetValor("UserA3ERP", value, CLAVE_REGISTRO); }
        }
        /// <summary>
        /// Reads from the cache first, then migrates any plaintext value to the encrypted one, then
        /// decrypts. A failed decryption returns "" and leaves the cache empty.
        /// </summary>
        public string PasswordA3ERP
        {
            get
            {
                if (!password_a3erp.Equals(""))
                {
                    return password_a3erp;
                }

                UnicodeEncoding unicodeEncoding = new UnicodeEncoding();

                // Migration runs only when no ciphertext exists but a plaintext value does;
                // blanking the plaintext afterwards makes it run once.
                if (GetValor("Password_A3ERP_Ciph", CLAVE_REGISTRO).Equals(""))
                {
                    if (!GetValor("PasswordA3ERP", CLAVE_REGISTRO).Equals(""))
                    {
                        byte[] encryptedData = Encryption(unicodeEncoding.GetBytes(GetValor("PasswordA3ERP", CLAVE_REGISTRO)), false);
                        SetValor("Password_A3ERP_Ciph", Convert.ToBase64String(encryptedData), CLAVE_REGISTRO);
                        SetValor("PasswordA3ERP", "", CLAVE_REGISTRO);
                    }
                }

                if (GetValor("Password_A3ERP_Ciph", CLAVE_REGISTRO).Equals(""))
                {
                    return "";
                }
                // Convert.FromBase64String throws FormatException if the stored text is not valid
                // Base64; nothing here catches it.
                byte[] sPass = Convert.FromBase64String(GetValor("Password_A3ERP_Ciph", CLAVE_REGISTRO));
                byte[] resultado = Decryption(sPass, false);
                if (resultado == null)
                {
                    return "";
                }
                // UnicodeEncoding is UTF-16 little-endian, matching the setter; for example "ab"
                // becomes 4 bytes before encryption.
                password_a3erp = unicodeEncoding.GetString(resultado);
                return password_a3erp;
            }
            set
            {
                UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
                // The cache is set first, so the getter returns the new value without touching the
                // registry.
                password_a3erp = value;
                byte[] encryptedData = Encryption(unicodeEncoding.GetBytes(password_a3erp), false);
                SetValor("Password_A3ERP_Ciph", Convert.ToBase64String(encryptedData), CLAVE_REGISTRO);
                // Clears any plaintext copy left in the older value name.
                SetValor("PasswordA3ERP", "", CLAVE_REGISTRO);
            }
        }
        public string UserICS
        {
            get { return GetValor("UserICS", CLAVE_REGISTRO); }
            set { SetValor("UserICS", value, CLAVE_REGISTRO); }
        }
        /// <summary>
        /// Kept RSA-encrypted in Password_ICS_Ciph, as PasswordA3ERP. A plaintext PasswordICS
        /// left by an earlier version is read until the next assignment clears it.
        /// </summary>
        public string PasswordICS
        {
            get
            {
                // Nothing is cached, so every read queries the registry and decrypts again.
                string cifrada = GetValor("Password_ICS_Ciph", CLAVE_REGISTRO);
                if (cifrada.Equals(""))
                {
                    // Unlike PasswordA3ERP, reading does not migrate the plaintext value into the
                    // encrypted one.
                    return GetValor("PasswordICS", CLAVE_REGISTRO);
                }
                byte[] resultado = Decryption(Convert.FromBase64String(cifrada), false);
                return resultado == null ? "" : new UnicodeEncoding().GetString(resultado);
            }
            set
            {
                // Encodes the text as UTF-16 before encrypting, the same encoding the getter
                // decodes with.
                SetValor("Password_ICS_Ciph", Convert.ToBase64String(Encryption(new UnicodeEncoding().GetBytes(value), false)), CLAVE_REGISTRO);
                SetValor("PasswordICS", "", CLAVE_REGISTRO);
            }
        }
        public string URLICS
        {
            get { return GetValor("URLICS", CLAVE_REGISTRO); }
            set { SetValor("URLICS", value, CLAVE_REGISTRO); }
        }
        public string UserIpFinder
        {
            get { return GetValor("UserIpFinder", CLAVE_REGISTRO); }
            set { SetValor("UserIpFinder", value, CLAVE_REGISTRO); }
        }
        /// <summary>
        /// Stored and returned as plain text, with no encryption.
        /// </summary>
        public string PasswordIpFinder
        {
            get { return GetValor("PasswordIpFinder", CLAVE_REGISTRO); }
            set { SetValor("PasswordIpFinder", value, CLAVE_REGISTRO); }
        }
        /// <summary>
        /// Stored as decimal text and compared with CONEXION_DIRECTA or CONEXION_IPFINDER.
        /// </summary>
        public int TipoConexionICS
        {
            get { return AccesoDatos.ToInt(GetValor("TipoConexionICS", CLAVE_REGISTRO), 0); }
            set { SetValor("TipoConexionICS", value.ToString(), CLAVE_REGISTRO); }
        }

        public string PuertoAPIREST
        {
            get
            {
                if (GetValor("PuertoAPIREST", CLAVE_REGISTRO).Equals(""))
                    return "89";
                else
                    return GetValor("PuertoAPIREST", CLAVE_REGISTRO);
            }
            set { SetValor("PuertoAPIREST", value, CLAVE_REGISTRO); }
        }

        /// <summary>
        /// Falls back to "localhost" when the value is empty or missing.
        /// </summary>
        public string DireccionIPAPIREST
        {
            get
            {
                if (GetValor("DireccionIPAPIREST", CLAVE_REGISTRO).Equals(""))
                    return "localhost";
                else
                    return GetValor("DireccionIPAPIREST", CLAVE_REGISTRO);
            }
            set { SetValor("DireccionIPAPIREST", value, CLAVE_REGISTRO); }
        }
    }
}
