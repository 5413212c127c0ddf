namespace TorveRia;

// Один примерный рейс для информирования (время UTC)
public sealed record FlightInfo(
    string Icao,            // ICAO24 трансивера
    string Callsign,        // позывной
    string Reg,             // бортовой номер
    double Lat,             // широта
    double Lon,             // долгота
    double? AltM,           // высота, м
    double? SpeedKmh,       // скорость, км/ч
    double? Heading,        // курс, градусы
    double? VertMs,         // вертикальная скорость, м/с
    string Type,            // тип ВС
    DateTimeOffset SeenAt   // момент последнего фида
)
{
    // Бортовой номер для титра: позывной, иначе регистрация, иначе ICAO
    public string DisplayName => string.IsNullOrWhiteSpace(Callsign)
        ? (string.IsNullOrWhiteSpace(Reg) ? Icao.ToUpperInvariant() : Reg)
        : CallsignFmt.Display(Callsign);
}
