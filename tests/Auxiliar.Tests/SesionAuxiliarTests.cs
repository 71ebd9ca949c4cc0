/*
 * Runs the real session loop over a real named pipe, with the test playing both agent and
 * technician. Tecnico creates the pipe server and starts SesionAuxiliar.Ejecutar on a pool task.
 * It sends IniciarSesion as Texto, reads the agent's key message as Control, derives the session
 * key from an ECDH agreement, and answers with its own public key. After that handshake every
 * frame travels as Binario sealed with ClaveSesion. An empty Control frame ends the session, whose
 * exit code is then awaited.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InterViewer.Shared;

// El test hace de agente y de técnico frente a la sesión real, por una tubería real.
public sealed class SesionAuxiliarTests : IDisposable
{
    private readonly string _carpeta = Directory.CreateTempSubdirectory("sesion-").FullName;

    public void Dispose() => Directory.Delete(_carpeta, true);

    /// <summary>
    /// Owns the pipe, the running session task and the technician's ECDH key; Clave and Agente are
    /// set only once Conectar finishes the handshake.
    /// </summary>
    private sealed class Tecnico : IAsyncDisposable
    {
        public readonly NamedPipeServerStream Pipe;
        public readonly Task<int> Sesion;
        public ClaveSesion Clave = null!;
        public SesionAgenteClave Agente = null!;
        private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        private Tecnico(string nombre, string carpeta)
        {
            // The server allows one instance, so the session started on the next line is its
            // single client.
            Pipe = new NamedPipeServerStream(nombre, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            Sesion = Task.Run(() => SesionAuxiliar.Ejecutar(nombre, new Bitacora(carpeta, "sesion.log")));
        }

        public static async Task<Tecnico> Conectar(Permisos permisos, string carpeta)
        {
            var t = new Tecnico("iv-test-" + Guid.NewGuid().ToString("N"), carpeta);
            // Each call to Tiempo builds a fresh 10-second token, so every pipe step has its own
            // deadline.
            await t.Pipe.WaitForConnectionAsync(Tiempo());
            Mensaje inicio = new IniciarSesion(Guid.NewGuid(), "token", permisos, false, "ana@soporte", "Ana");
            await Tuberia.EnviarAsync(t.Pipe, ClaseTuberia.Texto, JsonSerializer.SerializeToUtf8Bytes(inicio, Protocolo.Json), Tiempo());
            // The null-forgiving unwrap makes a closed pipe throw here, which fails the test.
            var (clase, json) = (await Tuberia.RecibirAsync(t.Pipe, Tiempo()))!.Value;
            Assert.Equal(ClaseTuberia.Control, clase);
            t.Agente = JsonSerializer.Deserialize<SesionAgenteClave>(json, Protocolo.Json)!;
            var publica = Convert.FromBase64String(t.Agente.EcdhPublica);
            // Passing soyAgente false selects the technician's direction, which must mirror the
            // agent's so frames open on both sides.
            using (var suya = ECDiffieHellman.Create()) { suya.ImportSubjectPublicKeyInfo(publica, out _); t.Clave = ClaveSesion.Derivar(t._ecdh.DeriveRawSecretAgreement(suya.PublicKey), soyAgente: false); }
            var tecnico = new SesionTecnicoClave(Convert.ToBase64String(t._ecdh.ExportSubjectPublicKeyInfo()));
            await Tuberia.EnviarAsync(t.Pipe, ClaseTuberia.Texto, JsonSerializer.SerializeToUtf8Bytes(tecnico, Protocolo.Json), Tiempo());
            return t;
        }

        /// <summary>
        /// The clear bytes are sealed with the technician's key before going out as Binario.
        /// </summary>
        public Task Mandar(byte[] claro) => Tuberia.EnviarAsync(Pipe, ClaseTuberia.Binario, Clave.Cifrar(claro), Tiempo());

        public async Task<byte[]> Recibir()
        {
            var (clase, sellado) = (await Tuberia.RecibirAsync(Pipe, Tiempo()))!.Value;
            Assert.Equal(ClaseTuberia.Binario, clase);
            // A frame that does not decrypt comes back as null, and that null is turned into a
            // test failure.
            return Clave.Descifrar(sellado) ?? throw new Xunit.Sdk.XunitException("el cuadro de la sesión no abre");
        }

        public async Task<int> Terminar()
        {
            // An empty Control frame asks the session to stop, and its exit code is then awaited
            // for at most 10 seconds.
            await Tuberia.EnviarAsync(Pipe, ClaseTuberia.Control, Array.Empty<byte>(), Tiempo());
            return await Sesion.WaitAsync(TimeSpan.FromSeconds(10));
        }

        public async ValueTask DisposeAsync() { await Pipe.DisposeAsync(); _ecdh.Dispose(); }

        /// <summary>
        /// The token source is not disposed; its timer only bounds how long each pipe operation may
        /// wait.
        /// </summary>
        private static CancellationToken Tiempo() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;
    }

    /// <summary>
    /// Frame type 50 followed by the 16-bit id, high byte first.
    /// </summary>
    private static byte[] Ping(int id) => [50, (byte)(id >> 8), (byte)id];

    [Fact]
    public async Task ElAcuerdoDaClavesQueAbrenLosCuadrosDeAmbosLadosYControlTermina()
    {
        await using var t = await Tecnico.Conectar(Permisos.ArchivosUsuario, _carpeta);
        // With only file permission, the signature is empty and no screens are listed.
        Assert.Equal("", t.Agente.Firma);
        Assert.Empty(t.Agente.Pantallas);     // sin VerPantalla no se listan pantallas
        await t.Mandar(Ping(0x1234));
        Assert.Equal(CuadroSesion.Pong(0x1234), await t.Recibir());
        Assert.Equal(0, await t.Terminar());
    }

    [Fact]
    public async Task SinPermisoOAlterado_ElCuadroSeDescartaYLaSesionSigue()
    {
        await using var t = await Tecnico.Conectar(Permisos.Chat, _carpeta);
        // Type 23 asks for a listing, but Chat lacks file rights, so no reply should come.
        await t.Mandar([23, .. Encoding.UTF8.GetBytes(_carpeta)]);         // listado, sin permiso de archivos
        var alterado = t.Clave.Cifrar(Ping(1));
        // Flipping the last byte breaks the authentication, so the session drops this frame.
        alterado[^1] ^= 1;
        await Tuberia.EnviarAsync(t.Pipe, ClaseTuberia.Binario, alterado, CancellationToken.None);
        // Five bytes are too short to be a sealed frame.
        await Tuberia.EnviarAsync(t.Pipe, ClaseTuberia.Binario, new byte[5], CancellationToken.None);  // corto
        await t.Mandar(Ping(2));
        // The Pong for ping 2 being the first reply shows that the three earlier frames produced
        // nothing and that the session kept running.
        Assert.Equal(CuadroSesion.Pong(2), await t.Recibir());              // lo primero que vuelve
        Assert.Equal(0, await t.Terminar());
    }

    [Fact]
    public async Task ListadoCarpetaNuevaDescargaPorTrozosYSubidaReanudada()
    {
        await using var t = await Tecnico.Conectar(Permisos.ArchivosElevado, _carpeta);
        var archivo = Path.Combine(_carpeta, "datos.bin");
        // The bytes 0 to 9 make chunk contents easy to check.
        File.WriteAllBytes(archivo, Enumerable.Range(0, 10).Select(i => (byte)i).ToArray());

        await t.Mandar([23, .. Encoding.UTF8.GetBytes(_carpeta)]);
        var listado = await t.Recibir();
        Assert.Equal(23, listado[0]);
        Assert.Contains("datos.bin", Encoding.UTF8.GetString(listado, 1, listado.Length - 1));

        await t.Mandar([CuadroSesion.TipoCrearCarpeta, .. JsonSerializer.SerializeToUtf8Bytes(new { padre = _carpeta, nombre = "nueva" })]);
        Assert.Contains("\"nueva\"", Encoding.UTF8.GetString(await t.Recibir()));
        Assert.True(Directory.Exists(Path.Combine(_carpeta, "nueva")));

        var id = Guid.NewGuid().ToByteArray();
        // Type 24 with a 16-byte id and the path starts a download, and the reply states that the
        // file exists and has 10 bytes.
        await t.Mandar([24, .. id, .. Encoding.UTF8.GetBytes(archivo)]);
        Assert.Equal(CuadroSesion.DescargaInfo(id, true, 10), await t.Recibir());
        // Builds 29 bytes: type 25, the id at 1..16, a big-endian offset at 17..24 and a requested
        // length of 6 at 25..28.
        byte[] Pedido(long offset) { var p = new byte[29]; p[0] = 25; id.CopyTo(p, 1); BinaryPrimitives.WriteInt64BigEndian(p.AsSpan(17), offset); BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(25), 6); return p; }
        await t.Mandar(Pedido(0));
        Assert.Equal(CuadroSesion.DescargaTrozo(id, 0, [0, 1, 2, 3, 4, 5], 6), await t.Recibir());
        await t.Mandar(Pedido(6));
        // The second request asks for 6 bytes from offset 6, but only 4 remain, and a DescargaFin
        // frame follows the chunk.
        Assert.Equal(CuadroSesion.DescargaTrozo(id, 6, [6, 7, 8, 9], 4), await t.Recibir());
        Assert.Equal(CuadroSesion.DescargaFin(id, true), await t.Recibir());

        var subida = Guid.NewGuid().ToByteArray();
        // Builds the upload start: type 22, the id, a declared size of 5 at byte 17, and then JSON
        // with the name and destination.
        byte[] Comienzo() { var p = new byte[25]; p[0] = 22; subida.CopyTo(p, 1); BinaryPrimitives.WriteInt64BigEndian(p.AsSpan(17), 5); return [.. p, .. JsonSerializer.SerializeToUtf8Bytes(new { nombre = "subido.txt", destino = _carpeta })]; }
        await t.Mandar(Comienzo());
        // The session answers with the offset to resume from, which is 0 on a first start.
        Assert.Equal(CuadroSesion.OffsetArchivo(subida, 0), await t.Recibir());
        await t.Mandar([CuadroSesion.TipoTrozoArchivo, .. subida, .. "ho"u8]);
        // Repeating the start with the same id reports offset 2, the bytes already received, so
        // only the rest is sent.
        await t.Mandar(Comienzo());                                          // se cortó: reanuda
        Assert.Equal(CuadroSesion.OffsetArchivo(subida, 2), await t.Recibir());
        await t.Mandar([CuadroSesion.TipoTrozoArchivo, .. subida, .. "la!"u8]);
        // Type 21 with the id finishes the upload, and the reply carries the saved path.
        await t.Mandar([21, .. subida]);
        var ruta = Path.Combine(_carpeta, "subido.txt");
        Assert.Equal(CuadroSesion.ArchivoGuardado(ruta), await t.Recibir());
        // "ho" plus "la!" makes up the 5 declared bytes.
        Assert.Equal("hola!", File.ReadAllText(ruta));
        Assert.Equal(0, await t.Terminar());
    }
}
