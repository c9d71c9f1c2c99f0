using System;

namespace EASendMail
{
    /// <summary>
    /// How header values (names, subject) are encoded
    /// </summary>
    public enum HeaderEncodingType
    {
        EncodingDefault = 0,
        EncodingNone = 1,
        EncodingBase64 = 2,
        EncodingQuotedPrintable = 3
    }

    /// <summary>
    /// Content-Transfer-Encoding of a mime part
    /// </summary>
    public enum TransferEncodingType
    {
        Encoding7bit = 0,
        EncodingBase64 = 1,
        EncodingQuotedPrintable = 2,
        Encoding8bit = 3,
        Encoding8bitNoWrap = 4
    }

    public enum QuotedPrintableEncodingType
    {
        EncodingDefault = 0,
        EncodingHeader = 1,
        EncodingText = 2
    }

    public enum SignatureHashAlgorithmType
    {
        SHA1 = 0,
        SHA256 = 1,
        SHA384 = 2,
        SHA512 = 3,
        MD5 = 4
    }

    public enum EncryptionAlgorithmType
    {
        ENCRYPTION_ALGORITHM_RC2 = 0,
        ENCRYPTION_ALGORITHM_RC4 = 1,
        ENCRYPTION_ALGORITHM_DES = 2,
        ENCRYPTION_ALGORITHM_3DES = 3,
        ENCRYPTION_ALGORITHM_AES128 = 4,
        ENCRYPTION_ALGORITHM_AES192 = 5,
        ENCRYPTION_ALGORITHM_AES256 = 6
    }

    public enum MailStyle
    {
        EnvelopeOnly = 0,
        OutlookExpressStyle = 1,
        OutlookStyle = 2
    }

    public enum ServerProtocol
    {
        SMTP = 0,
        ExchangeWebDav = 1,
        ExchangeEWS = 2
    }

    public enum SmtpConnectType
    {
        ConnectNormal = 0,
        ConnectSTARTTLS = 1,
        ConnectDirectSSL = 2
    }

    public enum SmtpAuthType
    {
        AuthAuto = 0,
        AuthLogin = 1,
        AuthPlain = 2,
        AuthCramMd5 = 3
    }

    [Flags]
    public enum DeliveryNotificationOptions
    {
        None = 0,
        OnSuccess = 1,
        OnFailure = 2,
        Delay = 4,
        Never = 0x08000000
    }

    public enum SocksProxyProtocol
    {
        Socks5 = 0
    }
}
