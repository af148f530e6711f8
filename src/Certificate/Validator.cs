/*
 * Installs a process-wide server certificate check on ServicePointManager when constructed and
 * removes it on Dispose. Certificates with no SSL policy errors are accepted. Otherwise the
 * decision goes to a callback set through RegisterCallback, but only when the sender is an
 * HttpWebRequest. A missing callback or an exception rejects the certificate, and a lock lets only
 * one check run at a time.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvteTo.Vim.Client.Certificate
{
   public class Validator : IDisposable
   {
      /// <summary>
      /// Gets the request and its certificate error details; returning true accepts the certificate
      /// despite those errors.
      /// </summary>
      public delegate bool CertificateProblemCallback(HttpWebRequest sender,
                                                      X509Certificate certificate,
                                                      X509Chain chain,
                                                      SslPolicyErrors sslPolicyErrors);
      private CertificateProblemCallback mCertificateProblemCallback;
      private Form mCallingForm;
      private Hashtable mIgnoreCertificateCollection;
      private object mLock;
      
      
      
      public Validator()
      {
         mLock = new object();
         mCertificateProblemCallback = null;
         mIgnoreCertificateCollection = new Hashtable();
         // Overwrites any callback already on ServicePointManager, so this instance decides for
         // every HttpWebRequest connection in the process.
         ServicePointManager.ServerCertificateValidationCallback =
                      new RemoteCertificateValidationCallback(RemoteCertificateValidationCallback);
      }
      //
      // This is a place to register the callback function.
      //
      public void RegisterCallback(Form callingForm,
                                   CertificateProblemCallback callback)
      {
         mCertificateProblemCallback = callback;
         mCallingForm = callingForm;
      }

      private bool RemoteCertificateValidationCallback(object   sender,
                                                       X509Certificate certificate,
                                                       X509Chain      chain,
                                                       SslPolicyErrors sslPolicyErrors)
      {
         // Stops concurrent connections from running the registered callback at the same time.
         lock (mLock)
         {
            try
            {
               return OnRemoteCertificateValidationCallback(sender, certificate, chain, sslPolicyErrors);
            }
            catch (Exception)
            {
               // An exception thrown by the callback rejects the certificate instead of reaching
               // the networking stack.
               return false;
            }
         }
      }

      private bool OnRemoteCertificateValidationCallback(object sender,
                                                         X509Certificate certificate,
                                                         X509Chain chain,
                                                         SslPolicyErrors sslPolicyErrors)
      {
         if (sslPolicyErrors == SslPolicyErrors.None)
         {
            return true;
         }
         HttpWebRequest request = sender as HttpWebRequest;
         // With no callback registered, or when the sender is not an HttpWebRequest, any policy
         // error leads to rejection below.
         if (request != null && mCertificateProblemCallback != null)
         {
            return mCertificateProblemCallback(request, certificate, chain, sslPolicyErrors);
         }
         return false;
      }

      private bool CheckRegistry(string hostName, string thumbprint)
      {
         RegistryKey myKey = Registry.CurrentUser.CreateSubKey(
            @"Software\EvteTo\Virtual Infrastructure Client\Preferences\UI\SSLIgnore");

         string tmp = myKey.GetValue(hostName) as string;
         if (tmp != null && tmp.Equals(thumbprint))
         {
            return true;
         }
         return false;
      }

      public void Dispose()
      {
         // Sets the global callback to null without checking whether this instance's callback is
         // still the one installed.
         ServicePointManager.ServerCertificateValidationCallback = null;
      }
   }
}
