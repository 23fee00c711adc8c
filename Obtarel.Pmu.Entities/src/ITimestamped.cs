namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Измерване, имащо атрибут Timestamp
    /// Timetamp трябва да бъде времевият запечатък на измерването като общо време, което включва и Date, и часове, минути и т.н., но в UTC стойност, без никакви преобразувания към локално време
    /// За конвертирания към локално време, крайните потребители трябва да добавят към Timestamp нещо като Device.LocalTimeOffset
    /// </summary>
    public interface ITimestamped
	{
		/// <summary>
		/// Времеви запечатък, UTC стойността на .NET DateTime тика към началото на измерването
		/// </summary>
		long Timestamp { get; }
	}
}
