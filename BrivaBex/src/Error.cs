namespace BrivaBex;

/// <summary>
/// Код и текст ошибки
/// </summary>
/// <param name="Code">Код</param>
/// <param name="Message">Текст</param>
public record Error(int Code, string Message)
{
	/// <summary>
	/// Чек отменен
	/// </summary>
	public static Error ReceiptCancelled = new(1001, "Не удалось закрыть чек. Чек отменен.");

	/// <summary>
	/// Gives "Code: Message", so ReceiptCancelled prints starting with "1001: ".
	/// </summary>
	public override string ToString()
	{
		return $"{Code}: {Message}";
	}
}
