using System;

namespace BrivaBex;

/// <summary>
/// Последний документ: номер чека в смене, номер документа, фискальный признак, дата
/// </summary>
public record DocumentStatus(uint? ReceiptNumber, uint DocumentNumber, string FiscalSign, DateTime DateTime);

/// <summary>
/// Состояние смены
/// </summary>
public record ShiftStatus(ShiftState State, uint Number, DateTime DateTime);

public enum ShiftState
{
	/// <summary>
	/// The device's raw state is cast to this enum, so undefined values can appear.
	/// </summary>
	Shift_Closed = 0,
	Shift_Opened = 1
}
