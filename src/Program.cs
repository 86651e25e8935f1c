/*
 * Starts the service: reads the connection string, the canLog and arquivoLog settings and every
 * Parametro member from the program's .config, then runs FuncaoAutomacao.DoOnLoop once a second
 * on a worker thread until Ctrl+C or SIGTERM sets ThreadId.finalizar.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using QUAVIREX.Lince;
using QUAVIREX.NFSe.ORMAP;

namespace QUAVIREX.NFSe.Business
{
    public static class Program
    {
        /// <summary>
        /// Sets each public Parametro property from the appSettings key with the same name, and
        /// skips keys that are absent. Enums go through Enum.Parse; other types go through
        /// Convert.ChangeType with the invariant culture, so "true" becomes true and "30" becomes
        /// 30. A failed conversion throws and stops startup.
        /// </summary>
        public static Parametro LeParametro()
        {
            Parametro oParam = new Parametro();
            foreach (PropertyInfo propriedade in typeof(Parametro).GetProperties())
            {
                string valor = ConfigurationManager.AppSettings[propriedade.Name];
                if (valor != null)
                    propriedade.SetValue(oParam, propriedade.PropertyType.IsEnum ? Enum.Parse(propriedade.PropertyType, valor)
                        : Convert.ChangeType(valor, propriedade.PropertyType, CultureInfo.InvariantCulture), null);
            }
            return oParam;
        }

        public static void Main()
        {
            ClientEnvironment globalManager = new ClientEnvironment(ConfigurationManager.ConnectionStrings["NFSe"].ConnectionString);
            FuncaoAutomacao funcao = new FuncaoAutomacao(LeParametro(), globalManager);
            // bool.Parse needs canLog to be present and to read "true" or "false" in any case;
            // otherwise Main throws before the worker starts.
            bool canLog = bool.Parse(ConfigurationManager.AppSettings["canLog"]);
            string arquivoLog = ConfigurationManager.AppSettings["arquivoLog"];
            ThreadId th = new ThreadId();

            // The flag is only checked between passes, so after a signal the running DoOnLoop
            // finishes and the loop ends within about a second.
            Thread trabalho = new Thread(delegate()
            {
                while (!th.finalizar)
                {
                    funcao.DoOnLoop(canLog, arquivoLog);
                    Thread.Sleep(1000);
                }
            });
            trabalho.Start();

            UnixSignal.WaitAny(new UnixSignal[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            th.finalizar = true;
            // Keeps the process alive until that last pass returns.
            trabalho.Join();
        }
    }
}
