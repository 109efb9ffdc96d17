using System.Collections.Generic;
using System.Linq;

namespace Attendance;


/// <summary>Фон и буквы российского регистрационного знака.</summary>
public readonly record struct PlateScheme(CaltaRio.Core.PlateColor Ground, CaltaRio.Core.PlateColor Letters)
{
	/// <summary>Цвета знака не определены.</summary>
	public static readonly PlateScheme          Empty = new(CaltaRio.Core.PlateColor.Unknown, CaltaRio.Core.PlateColor.Unknown);
	/// <summary>Известные сочетания фона и символов.</summary>
	public static readonly IReadOnlyList<PlateScheme> KnownSchemes =
	[
		new PlateScheme(CaltaRio.Core.PlateColor.White,  CaltaRio.Core.PlateColor.Unknown),
		new PlateScheme(CaltaRio.Core.PlateColor.Yellow, CaltaRio.Core.PlateColor.Unknown),
		new PlateScheme(CaltaRio.Core.PlateColor.Blue,   CaltaRio.Core.PlateColor.White),
		new PlateScheme(CaltaRio.Core.PlateColor.Red,    CaltaRio.Core.PlateColor.White),
		new PlateScheme(CaltaRio.Core.PlateColor.Yellow, CaltaRio.Core.PlateColor.Red),
		new PlateScheme(CaltaRio.Core.PlateColor.White,  CaltaRio.Core.PlateColor.Red),
	];

	/// <summary>Фон знака.</summary>
	public CaltaRio.Core.PlateColor Ground { get; init; } = Ground;
	/// <summary>Цвет символов.</summary>
	public CaltaRio.Core.PlateColor Letters { get; init; } = Letters;
	/// <summary>Цвет фона определён.</summary>
	public bool            Known => Ground != CaltaRio.Core.PlateColor.Unknown;

	/// <summary>Название вида знака.</summary>
	public string Name => (Ground, Letters) switch
	{
		(CaltaRio.Core.PlateColor.White,  CaltaRio.Core.PlateColor.Red)     => Resources.Messages.PlateKindPublic(),
		(CaltaRio.Core.PlateColor.White,  _)                              => Resources.Messages.PlateKindStandard(),
		(CaltaRio.Core.PlateColor.Yellow, CaltaRio.Core.PlateColor.Red)     => Resources.Messages.PlateKindSochi(),
		(CaltaRio.Core.PlateColor.Yellow, _)                              => Resources.Messages.PlateKindTaxi(),
		(CaltaRio.Core.PlateColor.Blue,   _)                              => Resources.Messages.PlateKindDiplomatic(),
		(CaltaRio.Core.PlateColor.Red,    _)                              => Resources.Messages.PlateKindMilitary(),
		_                                                               => Resources.Messages.Unknown(),
	};

	/// <summary>Чьи машины носят знаки этого вида.</summary>
	public string Owner => (Ground, Letters) switch
	{
		(CaltaRio.Core.PlateColor.White,  CaltaRio.Core.PlateColor.Red)     => Resources.Messages.PlateOwnerPublic(),
		(CaltaRio.Core.PlateColor.White,  _)                              => Resources.Messages.PlateOwnerStandard(),
		(CaltaRio.Core.PlateColor.Yellow, CaltaRio.Core.PlateColor.Red)     => Resources.Messages.PlateOwnerSochi(),
		(CaltaRio.Core.PlateColor.Yellow, _)                              => Resources.Messages.PlateOwnerTaxi(),
		(CaltaRio.Core.PlateColor.Blue,   _)                              => Resources.Messages.PlateOwnerDiplomatic(),
		(CaltaRio.Core.PlateColor.Red,    _)                              => Resources.Messages.PlateOwnerMilitary(),
		_                                                               => Resources.Messages.Unknown(),
	};

	/// <summary>Вид знака и его владелец через разделитель; если цвет не определён - «неизвестно».</summary>
	public string Said => Known ? Name + Resources.Messages.Comma() + Owner : Resources.Messages.Unknown();

	/// <summary>Сочетание из <see cref="KnownSchemes"/> по его названию;
	/// <see cref="Empty"/>, если такого нет.</summary>
	public static PlateScheme FindByName(string name) =>
		KnownSchemes.FirstOrDefault(plate => plate.Name == name, Empty);
}
