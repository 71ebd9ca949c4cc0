using System.Text.Json;
using InterViewer.Shared;

public class ProtocoloTests
{
    [Fact]
    public void UnMensajeIdaYVueltaPorProtocoloJsonConSuTipo()
    {
        Mensaje m = new IniciarSesion(Guid.NewGuid(), "tok", Permisos.VerPantalla | Permisos.Chat, true, "ana", "Ana Pérez");
        var json = JsonSerializer.Serialize(m, Protocolo.Json);
        Assert.Contains("\"tipo\":\"iniciarSesion\"", json);
        Assert.Equal(m, JsonSerializer.Deserialize<Mensaje>(json, Protocolo.Json));
    }
}
