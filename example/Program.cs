using System;
using System.IO;

namespace CAServerAdapterExample
{
    /// <summary>
    /// Plays the server's side of a login for the hello text given on the command line, with the
    /// default CAServerAdapter settings, and prints the result of each step.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string szText = args.Length > 0 ? args[0] : "";
            string szRet = "", szSrvVerifyCode = "", szErr = "", szAnswer = "";
            CAServerAdapter.CAServerAdapter adapter = new CAServerAdapter.CAServerAdapter();
            try
            {
                Console.WriteLine("SrvHello: " + adapter.SrvHello(szText, ref szRet, ref szSrvVerifyCode, ref szErr));
                Console.WriteLine("  szRet: " + szRet);
                Console.WriteLine("  szSrvVerifyCode: " + szSrvVerifyCode);

                //客户端用令牌证书验证服务器的应答
                string szCert = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Slot1.cer")).Trim();
                Console.WriteLine("VerifySignData: " + adapter.VerifySignData(szRet, szText, szText.Length, szCert, ref szErr));

                // The stand-in token signs for the client too, so SrvSignData makes the client's answer.
                bool bSigned = adapter.SrvSignData(szSrvVerifyCode, ref szAnswer);
                Console.WriteLine("SrvSignData: " + bSigned + "  " + szAnswer);

                Console.WriteLine("SrvAuth: " + adapter.SrvAuth(szAnswer, szSrvVerifyCode, ref szErr));
            }
            catch (CAServerAdapter.CAException e)
            {
                Console.WriteLine("CAException: " + e.Message + "  szErr: " + szErr);
                return 1;
            }
            return 0;
        }
    }
}
