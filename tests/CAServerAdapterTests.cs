/*
 * Runs the server-side adapter through four xUnit facts. A hello reply must verify against the
 * token certificate. A signed verify code must pass SrvAuth only for that same code. Empty
 * arguments must be refused with 参数错误. A wrong password must show up as a device failure. Each
 * failure is expected as a thrown CAException, with szErr naming the step that failed.
 */
using System;
using System.IO;
using Xunit;

namespace CAServerAdapter.Tests
{
    public class CAServerAdapterTests
    {
        /// <summary>
        /// xUnit creates a new instance for each fact, so the PassWord change in
        /// DeviceRefusalIsReported does not carry over to the other facts.
        /// </summary>
        private readonly CAServerAdapter m_adapter = new CAServerAdapter();
        private readonly string m_szCert = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Slot1.cer")).Trim();

        [Fact]
        public void HelloReplyChecksWithTheTokenCertificate()
        {
            string szRet = "", szCode = "", szErr = "";
            Assert.Equal(0, m_adapter.SrvHello("hello", ref szRet, ref szCode, ref szErr));
            Assert.NotEqual("", szCode);
            Assert.Equal(0, m_adapter.VerifySignData(szRet, "hello", 5, m_szCert, ref szErr));

            // Changing only the case of the last letter keeps the length at 5 but changes the
            // signed bytes, so the same reply must now be rejected.
            Assert.Throws<CAException>(() => m_adapter.VerifySignData(szRet, "hellO", 5, m_szCert, ref szErr));
            Assert.Contains("VerifySign", szErr);
        }

        [Fact]
        public void SignedVerifyCodePassesAuthOnlyForThatCode()
        {
            string szRet = "", szCode = "", szErr = "", szAnswer = "", szOther = "";
            m_adapter.SrvHello("hello", ref szRet, ref szCode, ref szErr);
            Assert.True(m_adapter.SrvSignData(szCode, ref szAnswer));
            Assert.Equal(0, m_adapter.SrvAuth(szAnswer, szCode, ref szErr));

            // A signature over other text is still a well-formed answer, so the refusal below
            // comes from its mismatch with szCode rather than from bad input.
            Assert.True(m_adapter.SrvSignData("other", ref szOther));
            Assert.Throws<CAException>(() => m_adapter.SrvAuth(szOther, szCode, ref szErr));
            Assert.Contains("ServerAuth", szErr);
        }

        [Fact]
        public void EmptyParametersAreRefused()
        {
            // Starting the outputs at "old" shows that the refused call clears them instead of
            // leaving them untouched.
            string szRet = "old", szCode = "old", szErr = "";
            Assert.Throws<CAException>(() => m_adapter.SrvHello("", ref szRet, ref szCode, ref szErr));
            Assert.Equal("参数错误", szErr);
            Assert.Equal("", szRet);
            Assert.Equal("", szCode);

            szErr = "";
            Assert.Throws<CAException>(() => m_adapter.SrvAuth("", "code", ref szErr));
            Assert.Equal("参数错误", szErr);

            szErr = "";
            Assert.Throws<CAException>(() => m_adapter.VerifySignData("", "data", 4, m_szCert, ref szErr));
            Assert.Equal("参数错误", szErr);
        }

        [Fact]
        public void DeviceRefusalIsReported()
        {
            string szRet = "", szCode = "", szErr = "", szOutput = "old";
            m_adapter.PassWord = "wrong";
            Assert.Throws<CAException>(() => m_adapter.SrvHello("hello", ref szRet, ref szCode, ref szErr));
            Assert.Contains("OpenDevice", szErr);

            // After a failed open, SrvSignData must report failure through its bool result rather
            // than by throwing, and it must also empty szOutput.
            Assert.False(m_adapter.SrvSignData("data", ref szOutput));
            Assert.Equal("", szOutput);
        }
    }
}
