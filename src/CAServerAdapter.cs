/*
 * Wraps a COM cryptographic object to run a server handshake, server authentication, signature
 * verification and signing against a device opened with the provider, container, password and
 * provider type held in four fields. Each operation creates its own crypt object, opens the
 * device, makes one call and checks ErrCode after every call, so no device state carries over
 * between calls. SrvHello, SrvAuth and VerifySignData return 0 only on success. On failure they
 * throw CAException wrapping the cause and set szErr to that cause's message. SrvSignData instead
 * reports failure by returning false with empty output.
 */
using System;

namespace CAServerAdapter
{
    public class CAServerAdapter
    {
        //调用服务器安全客户端进行验证登录
        private string m_szProvider = "authclt";
        private string m_szContainer = "Slot1";
        private string m_szPWD = "PASSWORD_PLACEHOLDER";
        private int m_nCRYPT_PROV_TYPE_AUTHCLT = 1540;//RW_AUTH_ENDPOINT_CLIENT;
        public CAServerAdapter()
        {
        }

        /// <summary>
        /// Overwrites all four device settings without checking any argument, so a null or empty
        /// value only surfaces when OpenDevice reports an error.
        /// </summary>
        public CAServerAdapter(string szProvider, string szContainer, string szPWD, int nAuthclt)
        {
            this.m_szProvider = szProvider;
            this.m_szContainer = szContainer;
            this.m_szPWD = szPWD;
            this.m_nCRYPT_PROV_TYPE_AUTHCLT = nAuthclt;
        }

        public string Provider
        {
            get { return m_szProvider; }
            set { m_szProvider = value; }
        }
        public string Container
        {
            get { return m_szContainer; }
            set { m_szContainer = value; }
        }
        public int CRYPT_PROV_TYPE_AUTHCLT
        {
            get { return m_nCRYPT_PROV_TYPE_AUTHCLT; }
            set { m_nCRYPT_PROV_TYPE_AUTHCLT = value; }
        }


        public string PassWord
        {
            get { return m_szPWD; }
            set { m_szPWD = value; }
        }

        public int SrvHello(string szSrc, ref string szRet, ref string szSrvVerifyCode, ref string szErr)
        {
  
            // Outputs are cleared first so a caller that catches the exception sees empty results
            // rather than stale values from an earlier call.
            szRet = "";
            szSrvVerifyCode = "";
            szErr = "";

            // Created outside the try, so the finally block can close it without a null check.
            Cryp_Com.Crypt_CLS crypt = new Cryp_Com.Crypt_CLSClass();
						
            try
            {
                // A null szSrc also throws here. That exception is caught below and wrapped too,
                // so callers only ever see CAException.
                if (szSrc.Length == 0)
                {
                    szErr = "参数错误";
                    throw new Exception("参数错误");
                }				

                crypt.OpenDevice(m_szProvider, m_szContainer, this.m_nCRYPT_PROV_TYPE_AUTHCLT, m_szPWD);
                if (crypt.ErrCode != 0)
                {
                    szErr = crypt.ErrMsg;
                    // Appending the interface name lets the wrapped message show which device call
                    // failed. szErr ends up holding this full text, because the catch overwrites
                    // it with e.Message.
                    throw new Exception (szErr + "接口名：" + "OpenDevice");
                }
                string szServerVerifyCode = "";
                szServerVerifyCode = crypt.ServerHello(szSrc);
                if (crypt.ErrCode != 0)
                {
                    szErr = crypt.ErrMsg;
                    throw new Exception (szErr + "接口名：" + "ServerHello");
                }

                // The handshake result comes from the strResult property, while the verification
                // code comes from ServerHello's return value.
                szRet = crypt.strResult;
                szSrvVerifyCode = szServerVerifyCode;
            }
            catch(Exception e)
            {
                szErr = e.Message;
                throw new CAException ("连接验证服务器失败!",e);
            }			
            finally
            {
                // Runs on success and failure alike, including when OpenDevice itself failed.
                crypt.CloseDevice();
            }
            return 0;
        }

        public int SrvAuth(string szNew, string szOld, ref string szErr)
        {
            szErr = "";

            Cryp_Com.Crypt_CLS crypt = new Cryp_Com.Crypt_CLSClass();

            try
            {
                //参数验证
                if (szNew.Length == 0 || szOld.Length == 0)
                {
                    szErr = "参数错误";
                    throw new Exception("参数错误");
                }

                //打开设备
                crypt.OpenDevice(m_szProvider, m_szContainer, this.m_nCRYPT_PROV_TYPE_AUTHCLT, m_szPWD);
                if (crypt.ErrCode != 0)
                {
                    szErr = crypt.ErrMsg;
                    throw new Exception(szErr + "接口名：" + "OpenDevice");
                }

             
                //客户端验证服务器
                crypt.ServerAuth(szNew, szOld); //验证服务器
                
                if (crypt.ErrCode != 0)
                {
                    szErr = crypt.ErrMsg;
                    throw new Exception(szErr + "接口名：" + "ServerAuth");
                }

            }
            catch (Exception e)
            {
                szErr = e.Message;
                throw new CAException("连接验证服务器失败!", e);
            }			
            finally
            {
                 crypt.CloseDevice();
            }
            return 0;
        }


        /// <summary>
        /// lenData is passed to VerifySign unchanged and is never compared to szData.Length, and
        /// szCert is not checked for emptiness.
        /// </summary>
        public int VerifySignData(string szSignCode, string szData, int lenData, string szCert, ref string szErr)
        {
            szErr = "";
            Cryp_Com.Crypt_CLS crypt = new Cryp_Com.Crypt_CLSClass();
			
            try
            {
				
                //参数验证
                if (szSignCode.Length == 0 || szData.Length == 0)
                {
                    szErr = "参数错误";
                    throw new Exception("参数错误");
                }
                
                //打开设备
                crypt.OpenDevice(m_szProvider, m_szContainer, this.m_nCRYPT_PROV_TYPE_AUTHCLT, m_szPWD);
                if (crypt.ErrCode != 0)
                {
                    szErr = crypt.ErrMsg;
                    throw new Exception(szErr + "接口名：" + "OpenDevice");
                }
			
                crypt.VerifySign(szSignCode, szData, lenData, szCert);
		
                if (crypt.ErrCode != 0)
                {
                    szErr = crypt.ErrMsg;
                    throw new Exception(szErr + "接口名：" + "VerifySign");
                }
            }
            catch (Exception e)
            {
                szErr = e.Message;
                throw new CAException("连接验证服务器失败!", e);
            }			
            finally
            {
                crypt.CloseDevice();
            }
            return 0;
        }

        public bool SrvSignData(string szInput,ref string szOutput)
        {
            // Declared null and created inside the try, so a failure while creating the COM object
            // is caught too; this is why the finally block checks for null before closing.
            Cryp_Com.Crypt_CLS crypt = null;
            try
            {
                crypt = new Cryp_Com.Crypt_CLSClass();
                crypt.OpenDevice(m_szProvider, m_szContainer, this.CRYPT_PROV_TYPE_AUTHCLT, m_szPWD);
                if (crypt.ErrCode == 0)

                {
                    /******************采用签名返回信息的方式*********************************/							
                    int nLen = 0;
                    // The length passed is the character count of szInput. The fourth argument is
                    // the current local time as text in the current culture's format.
                    crypt.SignData(szInput, szInput.Length, "SHA1withRSA", DateTime.Now.ToString(), ref nLen);

					
                    if (crypt.ErrCode != 0)
                    {
                        szOutput = "";
                        return false;
                    }					
                    szOutput = crypt.strResult;	
					

                    return true;
                }
                else
                {
                    szOutput = "";
                    return false;
                } 
    
            }
            catch
            {
                szOutput = "";
                return false;
            }
            finally
            {
                if (crypt != null)
                {
                    crypt.CloseDevice();
                }
            }

        }
    }

	/// <summary>
	/// Thrown by the adapter's operations with a fixed message and the underlying exception as
	/// InnerException.
	/// </summary>
	public class CAException:Exception
	{
		public CAException()
			:base()
		{

		}
		public  CAException(string strMessage,Exception innerException)
			:base(strMessage,innerException)
		{

		}
	}
}
