// Stand-in do integrador NFS-e: log e rotinas comuns que o integrador oferece aos plug-ins.
using System;

namespace nfsecomum
{
    public static class Log
    {
        public static void WriteLine(string linha)
        {
            Console.Error.WriteLine(linha);
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<ListaMensagemRetorno xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><MensagemRetorno><Codigo>E999</Codigo>" +
                   "<Mensagem>Operação " + operacao + " não implementada por este plug-in</Mensagem></MensagemRetorno></ListaMensagemRetorno>";
        }
    }
}
