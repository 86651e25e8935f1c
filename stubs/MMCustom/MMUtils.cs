/*
 * Stand-in for MMCustom, the hooks into the customer's own system (a host program that can't be
 * had here). Each call appends one line with its name and arguments to MMCustom.txt beside the
 * program, so a run shows what the customer's system was told.
 */
using System;
using System.IO;

namespace MMCustom
{
    public static class MMUtils
    {
        private static void Registra(string chamada, params object[] argumentos)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MMCustom.txt"),
                chamada + "(" + string.Join(", ", argumentos) + ")" + Environment.NewLine);
        }

        public static void ConfirmaRecebimentoRPS(string chave)
        {
            Registra("ConfirmaRecebimentoRPS", chave);
        }

        public static void ProcessaResultadoRPS(string chave, string situacao)
        {
            Registra("ProcessaResultadoRPS", chave, situacao);
        }

        public static void NFSeAprovada(string chaveRPS, string numeroNFSe, DateTime dataEmissao, string outrasInformacoes, string codigoVerificacao)
        {
            Registra("NFSeAprovada", chaveRPS, numeroNFSe, dataEmissao.ToString("s"), outrasInformacoes, codigoVerificacao);
        }
    }
}
