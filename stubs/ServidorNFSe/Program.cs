// Stand-in do web service NotaFiscalNacional da prefeitura: inicia o servidor na porta dada (8085 se nenhuma).
using System;
using System.Threading;

int porta = args.Length > 0 ? int.Parse(args[0]) : 8085;
ServidorNFSe.Servidor servidor = new ServidorNFSe.Servidor();
servidor.Inicia(porta);
Console.WriteLine("ServidorNFSe ouvindo em http://127.0.0.1:" + porta + "/");
Thread.Sleep(Timeout.Infinite);
