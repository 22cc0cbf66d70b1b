// Stand-in for the Cryp_Com device component (the "authclt" crypto token behind COM), which is
// not here. Each container is a PKCS#12 file, <container>.pfx beside the program, opened with
// the PIN; signing and checking are real SHA1withRSA. Like the device it never throws: every
// call sets ErrCode (0 on success) and ErrMsg.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Cryp_Com
{
    public interface Crypt_CLS
    {
        int ErrCode { get; }
        string ErrMsg { get; }
        string strResult { get; }
        void OpenDevice(string provider, string container, int provType, string pwd);
        void CloseDevice();
        string ServerHello(string src);
        void ServerAuth(string szNew, string szOld);
        void VerifySign(string signCode, string data, int lenData, string cert);
        void SignData(string data, int lenData, string alg, string time, ref int nLen);
    }

    public class Crypt_CLSClass : Crypt_CLS
    {
        private RSA m_key;
        private int m_nErrCode;
        private string m_szErrMsg = "";
        private string m_szResult = "";

        public int ErrCode
        {
            get { return m_nErrCode; }
        }
        public string ErrMsg
        {
            get { return m_szErrMsg; }
        }
        public string strResult
        {
            get { return m_szResult; }
        }

        public void OpenDevice(string provider, string container, int provType, string pwd)
        {
            CloseDevice();
            if (provider != "authclt" || provType != 1540)
            {
                SetErr(1, "设备类型错误");
                return;
            }
            string szPath = Path.Combine(AppContext.BaseDirectory, container + ".pfx");
            if (!File.Exists(szPath))
            {
                SetErr(2, "容器不存在：" + container);
                return;
            }
            try
            {
                using (X509Certificate2 cert = X509CertificateLoader.LoadPkcs12FromFile(szPath, pwd))
                {
                    m_key = cert.GetRSAPrivateKey();
                }
                SetErr(0, "");
            }
            catch (CryptographicException)
            {
                SetErr(3, "口令错误");
            }
        }

        public void CloseDevice()
        {
            if (m_key != null)
            {
                m_key.Dispose();
                m_key = null;
            }
        }

        public string ServerHello(string src)
        {
            string szCode = "";
            Run(() =>
            {
                m_szResult = Convert.ToBase64String(Sign(src, src.Length));
                szCode = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            });
            return szCode;
        }

        public void ServerAuth(string szNew, string szOld)
        {
            Run(() => Check(m_key, szNew, szOld, szOld.Length));
        }

        public void VerifySign(string signCode, string data, int lenData, string cert)
        {
            Run(() =>
            {
                using (X509Certificate2 x509 = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(cert)))
                using (RSA rsa = x509.GetRSAPublicKey())
                {
                    Check(rsa, signCode, data, lenData);
                }
            });
        }

        public void SignData(string data, int lenData, string alg, string time, ref int nLen)
        {
            byte[] sig = null;
            Run(() =>
            {
                if (alg != "SHA1withRSA")
                {
                    throw new NotSupportedException("不支持的算法：" + alg);
                }
                sig = Sign(data, lenData);
                m_szResult = Convert.ToBase64String(sig);
            });
            if (sig != null)
            {
                nLen = sig.Length;
            }
        }

        // Runs one operation on the open device, turning any failure into ErrCode and ErrMsg.
        private void Run(Action work)
        {
            m_szResult = "";
            if (m_key == null)
            {
                SetErr(4, "设备未打开");
                return;
            }
            try
            {
                work();
                SetErr(0, "");
            }
            catch (Exception e)
            {
                SetErr(5, e.Message);
            }
        }

        private byte[] Sign(string data, int lenData)
        {
            return m_key.SignData(Encoding.UTF8.GetBytes(data.Substring(0, lenData)), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }

        private static void Check(RSA rsa, string signCode, string data, int lenData)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data.Substring(0, lenData));
            if (!rsa.VerifyData(bytes, Convert.FromBase64String(signCode), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1))
            {
                throw new CryptographicException("签名验证失败");
            }
        }

        private void SetErr(int nCode, string szMsg)
        {
            m_nErrCode = nCode;
            m_szErrMsg = szMsg;
        }
    }
}
