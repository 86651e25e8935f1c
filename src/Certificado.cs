/*
 * Finds the company's digital certificate, with its private key, in the certificate store: the
 * user's store, or the machine's when the program runs as a service.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace QUAVIREX.NFSe.Business
{
    public static class Certificado
    {
        /// <summary>
        /// Returns the certificate whose subject holds nome. An empty nome, outside a service,
        /// lets the user pick one in the framework's certificate dialog.
        /// </summary>
        public static X509Certificate2 BuscaNome(string nome, bool usaWService)
        {
            X509Store store = new X509Store(StoreName.My, usaWService ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            try
            {
                X509Certificate2Collection certificados = store.Certificates;
                if (String.IsNullOrEmpty(nome) && !usaWService)
                {
                    certificados = X509Certificate2UI.SelectFromCollection(certificados, "Certificado Digital",
                        "Selecione o certificado digital", X509SelectionFlag.SingleSelection);
                }
                foreach (X509Certificate2 certificado in certificados)
                {
                    if (certificado.Subject.Contains(nome ?? "") && certificado.HasPrivateKey)
                        return certificado;
                }
                throw new Exception("Certificado digital não encontrado: " + nome);
            }
            finally
            {
                store.Close();
            }
        }
    }
}
