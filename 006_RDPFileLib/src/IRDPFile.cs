/*
 * Declares the COM-visible contract of RDPFile under a fixed interface GUID. Dialog methods return
 * DialogResult and pass paths through ref or out parameters. File methods take paths on the remote
 * client and, where a copy is made, a path on the server. The signing, bank and SAF methods return
 * thumbprints, names and file names through out and ref parameters. Early-bound COM callers reach
 * members by their position in this declaration, so their order and signatures are part of the
 * binary contract.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace RDPFileLib
{
    /// <summary>
    /// The COM default interface of RDPFile (ProgId CALREBEX.TerminalFileSystemServer): its public
    /// instance methods, as late-bound and early-bound callers see them.
    /// </summary>
    [ComVisible(true)]
    [Guid("5f3c2a71-8e0b-4d4a-9c66-2b1e7d0a9f43")]
    public interface IRDPFile
    {
        /// <summary>
        /// The example sends "ping" and prints the returned string as a check that the channel
        /// answers.
        /// </summary>
        string TestDVC(string request);
        /// <summary>
        /// The ref file name is read as the starting value and, on return, holds whatever the
        /// method left in it.
        /// </summary>
        DialogResult ShowSaveFileDialog(ref string SaveFileDialog_FileName, string SaveFileDialog_Filter);
        /// <summary>
        /// filterIndex is ref as well, so the caller's index goes in and the method's value comes
        /// back.
        /// </summary>
        DialogResult ShowSaveFileDialogFI(ref string SaveFileDialog_FileName, string SaveFileDialog_Filter, ref int filterIndex);
        DialogResult FolderBrowserDialog(ref string FolderBrowserDialogPath);
        /// <summary>
        /// The client path comes first and the server file second; the example copies a server temp
        /// file into the client's temp folder this way.
        /// </summary>
        void SaveFileToRemoteClient(string RemoteClientFileName, string LocalFile);
        /// <summary>
        /// Here the client path is an out parameter: the caller supplies only the server file and
        /// receives the name the method picked.
        /// </summary>
        void SaveTempFileToRemoteClient(out string RemoteClientFileName, string LocalFile);
        /// <summary>
        /// Being out, FileName is assigned whenever the method returns normally, whatever
        /// DialogResult it gives.
        /// </summary>
        DialogResult ShowOpenFileDialog(out string FileName, string OpenFileDialog_Filter, string InitialPath);
        DialogResult ShowOpenFileDialogWithTitle(out string FileName, string OpenFileDialog_Filter, string InitialPath, string title);
        DialogResult ShowOpenFileDialogFI(out string FileName, string OpenFileDialog_Filter, string InitialPath, ref int filterIndex);
        DialogResult ShowOpenFileDialogFIWithTitle(out string FileName, string OpenFileDialog_Filter, string InitialPath, ref int filterIndex, string title);
        /// <summary>
        /// The Multi variants return every chosen name in one out array instead of a single string.
        /// </summary>
        DialogResult ShowOpenFileDialogMulti(out string[] FileNames, string OpenFileDialog_Filter, string InitialPath);
        DialogResult ShowOpenFileDialogFIMulti(out string[] FileNames, string OpenFileDialog_Filter, string InitialPath, ref int filterIndex);
        /// <summary>
        /// Argument order matches SaveFileToRemoteClient, client path first, but the copy runs the
        /// other way, into LocalFile on the server; the example then compares both files byte for
        /// byte.
        /// </summary>
        void UploadFileFromRemoteClient(string RemoteClientFileName, string LocalFile);
        bool FileExist(string RemoteClientFileName);
        bool DirectoryExist(string RemoteClientDirectoryFullPath);
        void CreateDirectory(string RemoteClientDirectoryFullPath);
        /// <summary>
        /// The example prints the result by string concatenation, so what it shows comes from
        /// FileProperties.ToString.
        /// </summary>
        FileProperties GetFileProperties(string RemoteClientFileName);
        DateTime FileModifiedTime(string remoteClientFileName);
        bool FileIsReadOnly(string remoteClientFileName);
        int FileSize(string remoteClientFileName);
        int ExecuteFile(string RemoteClientFileName);
        /// <summary>
        /// A type library cannot hold two members with one name, so the exporter keeps ExecuteFile
        /// for the first overload and exposes this one as ExecuteFile_2.
        /// </summary>
        int ExecuteFile(string RemoteClientFileName, string applicationName);
        void SetFileReadOnly(string RemoteClientFileName, bool RO);
        bool RemoteProcessExists(int processId);
        /// <summary>
        /// The example joins this folder and a file name with a backslash to build a client path.
        /// </summary>
        string GetTempPath();
        void DeleteFile(string remoteClientFileName);
        void SBBXAdESSignature(string xmlFilePath, string thumprint);
        void SBBPAdESSignature(string xmlFilePath, string showSignature, string thumprint);
        /// <summary>
        /// Omitted arguments default to isJPK false and certThumbprint null; the defaults are
        /// exported as optional parameters, so COM callers may leave them out too.
        /// </summary>
        void SignXadesXmlFile(string RemoteClientFileName, string RemoteClientSignedFileName, bool isJPK = false, string certThumbprint = null);
        /// <summary>
        /// Both strings are ref: the caller's thumbprint and identifier type go in, and the method
        /// may replace them.
        /// </summary>
        void SignXadesXmlKSeF(string RemoteClientFileName, string RemoteClientSignedFileName, ref string thumbprint, ref string authIdenType);
        bool SelectCertificate(out string fingerPring, out string certName);
        void CertificateSelectWithParams(string _params, out string _certThumbprint, out string _certName);
        void CertificateView(string _certThumbprint, out string _result);
        string SignString(string toSign, string fingerPrint, out string signedFingerPrint);
        byte[] Sign(byte[] toSign, string fingerPrint, out string signedFingerPrint);
        byte[] SignPkcs7(byte[] toSign, string fingerPrint);
        /// <summary>
        /// certId is ref, so a value goes in and the method's value comes back; the name comes back
        /// separately as out.
        /// </summary>
        void SignPdf(string toSign, ref int certId, out string name);
        void SignPdfPassword(string toSign, string password, ref int certId, out string name);
        void SignPdfOnRemoteClient(ref int certId, string remoteFile, out string name);
        void SignPdfOnRemoteClientPassword(ref int certId, string remoteFile, string password, out string name);
        void SignPdfThumbprintPassword(string toSign, string password, ref string thumbprint, out string name);
        void SignPdfThumbprint(string toSign, ref string thumbprint, out string name);
        void SignPdfThumbprintOnRemoteClientPassword(string remoteFile, string password, ref string thumbprint, out string name);
        void SignPdfThumbprintOnRemoteClient(string remoteFile, ref string thumbprint, out string name);
        bool HasSignature(string remoteFile);
        /// <summary>
        /// Declared after the first Sign, so COM callers reach this overload as Sign_2.
        /// </summary>
        byte[] Sign(byte[] toSign);
        bool Scan(ref string fileName, bool onlyOnePage, string imageFormat);
        void VirtualChannelSend(string channelName, string appPath, string FilePath, string content);
        /// <summary>
        /// The cdc and most bnkService methods share one shape: a server LocalFile in and a client
        /// file name out.
        /// </summary>
        void cdcDomesticTransfer(out string RemoteClientFileName, string LocalFile);
        void cdcForeignTransfer(out string RemoteClientFileName, string LocalFile);
        void cdcSEPATransfer(out string RemoteClientFileName, string LocalFile);
        void cdcGetPaymentStatusReport(out string RemoteClientFileName, string LocalFile);
        void cdcGetStatement(out string RemoteClientFileName, string LocalFile);
        void cdcGetAccountReport(out string RemoteClientFileName, string LocalFile);
        void cdcGetAccountBalance(out string RemoteClientFileName, string LocalFile);
        /// <summary>
        /// Unlike its neighbours, this takes a numeric service id and returns a bool.
        /// </summary>
        bool bnkServiceIsLoggedIn(int _bnkServiceID);
        void bnkServiceLogIn(out string RemoteClientFileName, string LocalFile);
        void bnkServiceLogOut(out string RemoteClientFileName, string LocalFile);
        void bnkServiceLogOutNoParam(out string RemoteClientFileName, int _bnkServiceID);
        void bnkServiceSignPaymentsWithCertificate(out string RemoteClientFileName, string LocalFile);
        void bnkServiceSendPayments(out string RemoteClientFileName, string LocalFile);
        void bnkServiceAuthorizePaymentsByToken(out string RemoteClientFileName, string LocalFile);
        void bnkServiceGetPaymentsStatusReport(out string RemoteClientFileName, string LocalFile);
        void bnkServiceGetAccounts(out string RemoteClientFileName, string LocalFile);
        void bnkServiceGetAccountsHistory(out string RemoteClientFileName, string LocalFile);
        void bnkServiceGetAccountsStatements(out string RemoteClientFileName, string LocalFile);
        void bnkServiceSavePaymentsToXml(out string RemoteClientFileName, string LocalFile);
        void bnkServiceGetPaymentsHash(out string RemoteClientFileName, string LocalFile);
        void bnkServiceInitInteractivePaymentsAuthorization(out string RemoteClientFileName, string LocalFile);
        void bnkServiceCompleteInteractivePaymentsAuthorization(out string RemoteClientFileName, string LocalFile);
        void bnkServiceGetTransactionsConfirmation(out string RemoteClientFileName, string LocalFile);
        void bnkServiceSantanderCreateTransportCerificateRequest(string sslCsrFileSpec, string companyNIK);
        string bnkServiceSantanderAcceptAndAddToStoreTransportCerificate(string certAlias, string sslCertPemFileFromBank, string companyNIK);
        string bnkServiceSantanderCreateAndAddToStoreApplicationCerificate(string certAlias, string appCertCerFileToSave, string companyNIK);
        X509Certificate2[] bnkServicePKOBPGetCertificatesFromCryptographicCard(int _saveLogFiles, string _logFilesFolder, bool skipTechnicalCertificates);
        void bnkServicePKOBPViewCertificateOnCryptographicCard(string _certThumbprint, int _saveLogFiles, string _logFilesFolder);
        void bnkServicePKOBPGetSignatureStatementDeclaration(out string RemoteClientFileName, string LocalFile);
        void bnkServiceRenewSessionToken(out string RemoteClientFileName, string LocalFile);
        void SAFStorage(string JPKWebServiceAddress, string jpkPath);
        string SAFStorageCheckStatus(string refNumber);
        void SAFStorageSetProxyUser(string userName, string password);
        void SAFStorageSetProxyServerSettings(string address, string port);
        void SAFStorageSetRememberCertificate(bool remember);
        string SAFStorageUploadFiles(string[] fileToUpload, string docType, string apiVersion, byte[] PublicKey);
        byte[] SAFStoragePrepareMetadata(string[] dataArray, string docType, string apiVersion, byte[] PublicKey);
        byte[] SAFStoragePrepareMetadataFromContent(string[] dataArray, string docType, string apiVersion, byte[] PublicKey);
        string SAFStorageUploadSignedFiles(string data);
        /// <summary>
        /// This differs from the UploadExistingFiles overload below only by the trailing authData
        /// array; COM sees the later one as SAFStorageUploadExistingFiles_2.
        /// </summary>
        string SAFStorageUploadExistingFiles(string[] fileNamesToUpload, string docType, string apiVersion, byte[] PublicKey, byte[] authData);
        string SAFStorageUploadFilesContent(string[] filesContentToUpload, string docType, string apiVersion, byte[] PublicKey, byte[] authData);
        /// <summary>
        /// Declared after the authData version, so COM callers reach it as
        /// SAFStorageUploadFilesContent_2.
        /// </summary>
        string SAFStorageUploadFilesContent(string[] filesContentToUpload, string docType, string apiVersion, byte[] PublicKey);
        string SAFStorageUploadExistingFiles(string[] fileNamesToUpload, string docType, string apiVersion, byte[] PublicKey);
        void SAFStorageSetRequestUrl(string requestUrl);
        string SAFStorageUploadJPKMicro(string jpkMicroXml, string jpkDocXml);
        string SAFStorageCheckJPKMicroStatus(string refNumber);
        string[] GetFiles(string path, string searchPattern);
        void CopyFile(string clientSourcePath, string clientDestinationPath);
        int KontrahentGetStatusVat(string nip);
        /// <summary>
        /// The date goes in as the string todaySQL, not as a DateTime.
        /// </summary>
        string KontrahentGetAccountNumberStatus(string nip, string accountNumber, string todaySQL);
        string KontrahentGetAccountsNumbers(string nip, string todaySQL, string localServerFilePath);
        string ExpandEnvironmentVariables(string param);
        int StartProcess(string processName, string processParams);
        X509Certificate2[] GetUserCertificates();
        void SignDetachedFile(string toSign, ref string thumbprint, out string name);
        /// <summary>
        /// Returns a string and also hands back a thumbprint through outThumbprint, separate from
        /// the one passed in.
        /// </summary>
        string CreateAsicsContainer(string toSign, string thumbprint, out string outThumbprint);
    }
}
