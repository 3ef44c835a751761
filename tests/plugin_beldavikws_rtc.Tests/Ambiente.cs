/*
 * Shared xUnit fixture for the plugin tests. It moves the process into a new temporary folder,
 * starts the stub prefeitura server on a free loopback port, and makes a throwaway self-signed
 * certificate. Le deserializes the example requests, and Dispose shuts the server down.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;

namespace plugin_beldavikws_rtc.Tests
{
    // Pasta de trabalho própria, o servidor da prefeitura numa porta livre e um certificado descartável
    public class Ambiente : IDisposable
    {
        public readonly IPluginSolucao Plugin = new plugins.plugin_beldavikws_rtc();
        public readonly X509Certificate2 Certificado;
        public readonly string Url;
        private readonly ServidorNFSe.Servidor servidor = new ServidorNFSe.Servidor();

        public Ambiente()
        {
            // The current directory is process-wide, so relative paths the tests use, such as
            // controle and configurador, land in this fresh folder.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("plugin_rtc").FullName);

            // Port 0 makes the OS pick a free port; stopping the listener releases it so the
            // server can bind that port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            servidor.Inicia(porta);
            Url = "http://127.0.0.1:" + porta + "/";

            CertificateRequest pedido = new CertificateRequest("CN=Prestador Teste", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Valid from one day before now to one day after.
            Certificado = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        public void Dispose()
        {
            servidor.Para();
        }

        public static T Le<T>(string arquivo)
        {
            // Based on AppContext.BaseDirectory, because the current directory no longer points at
            // the test binaries.
            using (StreamReader leitor = new StreamReader(Path.Combine(AppContext.BaseDirectory, "exemplo", arquivo)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
