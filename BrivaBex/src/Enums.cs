namespace BrivaBex;

/// <summary>
/// Ставка НДС
/// </summary>
public enum TaxType
{
	/// <summary>
	/// NoVat is the default value, so an unset tax type sends no VAT.
	/// </summary>
	NoVat,
	Vat0,
	Vat10,
	Vat20
}

/// <summary>
/// Мера количества предмета расчета (тег 2108, ФФД 1.2)
/// </summary>
public enum Unit
{
	/// <summary>
	/// These values are sent to the device as tag 2108 codes, so they must not be renumbered.
	/// </summary>
	Piece = 0,
	Gram = 10,
	Kilogram = 11,
	Ton = 12,
	Centimeter = 20,
	Decimeter = 21,
	Meter = 22,
	SquareCentimeter = 30,
	SquareDecimeter = 31,
	SquareMeter = 32,
	Milliliter = 40,
	Liter = 41,
	CubicMeter = 42,
	KilowattHour = 50,
	Gigacalorie = 51,
	Day = 70,
	Hour = 71,
	Minute = 72,
	Second = 73,
	Kilobyte = 80,
	Megabyte = 81,
	Gigabyte = 82,
	Terabyte = 83,
	Other = 255
}
