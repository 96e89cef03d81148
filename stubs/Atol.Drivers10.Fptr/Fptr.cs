// Stand-in for ATOL's driver "Atol.Drivers10.Fptr" and the cash register behind it: the vendor library and the
// device can't be had here. A plain in-memory KKT with only the members that BrivaBex's Atol.cs calls.
// Each call uses the params set since the previous call and returns 0, or -1 with errorCode()/errorDescription().
// Each document it prints is one line on standard output.
using System.Security.Cryptography;
using System.Text;

namespace Atol.Drivers10.Fptr;

public static class Constants
{
	public const int LIBFPTR_PARAM_DATA_TYPE = 100, LIBFPTR_PARAM_FN_DATA_TYPE = 101, LIBFPTR_PARAM_REPORT_TYPE = 102,
		LIBFPTR_PARAM_RECEIPT_TYPE = 103, LIBFPTR_PARAM_SUM = 104, LIBFPTR_PARAM_DATE_TIME = 105,
		LIBFPTR_PARAM_SHIFT_STATE = 106, LIBFPTR_PARAM_SHIFT_NUMBER = 107, LIBFPTR_PARAM_TAG_VALUE = 108,
		LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY = 109, LIBFPTR_PARAM_COMMODITY_NAME = 110, LIBFPTR_PARAM_PRICE = 111,
		LIBFPTR_PARAM_QUANTITY = 112, LIBFPTR_PARAM_TAX_TYPE = 113, LIBFPTR_PARAM_PAYMENT_TYPE = 114,
		LIBFPTR_PARAM_PAYMENT_SUM = 115, LIBFPTR_PARAM_DOCUMENT_CLOSED = 116, LIBFPTR_PARAM_DOCUMENT_PRINTED = 117;
	public const int LIBFPTR_DT_STATUS = 0, LIBFPTR_DT_RECEIPT_STATE = 1, LIBFPTR_DT_SHIFT_STATE = 2, LIBFPTR_DT_CASH_SUM = 3;
	public const int LIBFPTR_FNDT_REG_INFO = 0, LIBFPTR_FNDT_LAST_DOCUMENT = 1;
	public const int LIBFPTR_RT_X = 0, LIBFPTR_RT_CLOSE_SHIFT = 1;
	public const int LIBFPTR_RT_SELL = 0, LIBFPTR_RT_SELL_RETURN = 1, LIBFPTR_RT_SELL_CORRECTION = 2,
		LIBFPTR_RT_SELL_RETURN_CORRECTION = 3, LIBFPTR_RT_BUY_CORRECTION = 4;
	public const int LIBFPTR_TAX_NO = 0, LIBFPTR_TAX_VAT0 = 1, LIBFPTR_TAX_VAT110 = 2, LIBFPTR_TAX_VAT120 = 3,
		LIBFPTR_TAX_VAT10 = 4, LIBFPTR_TAX_VAT20 = 5;
	public const int LIBFPTR_PT_CASH = 0, LIBFPTR_PT_ELECTRONICALLY = 1, LIBFPTR_PT_PREPAID = 2, LIBFPTR_PT_CREDIT = 3;
}

public interface IFptr
{
	string version();
	int open();
	void destroy();
	int errorCode();
	string errorDescription();
	void setParam(int paramId, object? value);
	uint getParamInt(int paramId);
	double getParamDouble(int paramId);
	bool getParamBool(int paramId);
	string getParamString(int paramId);
	DateTime getParamDateTime(int paramId);
	byte[] getParamByteArray(int paramId);
	int operatorLogin();
	int openShift();
	int report();
	int cashIncome();
	int cashOutcome();
	int queryData();
	int fnQueryData();
	int utilFormTlv();
	int openReceipt();
	int registration();
	int receiptTotal();
	int payment();
	int closeReceipt();
	int cancelReceipt();
	int checkDocumentClosed();
	int continuePrint();
}

public class Fptr : IFptr
{
	private static readonly string[] receiptTypes = ["SELL", "SELL RETURN", "SELL CORRECTION", "SELL RETURN CORRECTION", "BUY CORRECTION"];
	private static readonly string[] taxes = ["no VAT", "VAT 0%", "VAT 10/110", "VAT 20/120", "VAT 10%", "VAT 20%"];
	private static readonly string[] paymentTypes = ["cash", "bank", "prepaid", "credit"];
	private static readonly (int, string) shiftClosed = (69, "Смена закрыта - операция невозможна"),
		receiptOpen = (80, "Открыт чек - операция невозможна"), receiptClosed = (81, "Чек закрыт - операция невозможна");
	private readonly Dictionary<int, object?> input = new(), output = new();
	private int error;
	private string errorText = "";
	private string operatorName = "";
	private bool shiftOpen;
	private uint shiftNumber, receiptNumber, documentNumber;
	private DateTime shiftDate = DateTime.Now, documentDate = DateTime.Now;
	private string fiscalSign = "";
	private double cash;
	// открытый чек
	private int? receiptType;
	private string? receiptEmail;
	private readonly List<string> items = new();
	private double itemsSum;
	private double? total;
	private readonly double[] payments = new double[4];

	/// <summary>
	/// Returns a fixed text here; the ATOL driver reports its own version number.
	/// </summary>
	public string version() => "10 (stand-in)";
	/// <summary>
	/// Connects to nothing and always succeeds; the real open() sets up the link to the device and
	/// can fail.
	/// </summary>
	public int open() => Call(() => null);
	/// <summary>
	/// Does nothing here; in the ATOL driver it frees the driver instance, which can't be used
	/// afterwards.
	/// </summary>
	public void destroy() { }
	public int errorCode() => error;
	public string errorDescription() => errorText;
	public void setParam(int paramId, object? value) => input[paramId] = value;
	public uint getParamInt(int paramId) => Convert.ToUInt32(output[paramId]);
	public double getParamDouble(int paramId) => Convert.ToDouble(output[paramId]);
	public bool getParamBool(int paramId) => (bool)output[paramId]!;
	public string getParamString(int paramId) => (string)output[paramId]!;
	public DateTime getParamDateTime(int paramId) => (DateTime)output[paramId]!;
	public byte[] getParamByteArray(int paramId) => (byte[])output[paramId]!;

	public int operatorLogin() => Call(() =>
	{
		operatorName = $"{input.GetValueOrDefault(1021)}";
		return null;
	});

	public int openShift() => Call(() =>
	{
		if (shiftOpen) return (68, "Смена открыта - операция невозможна");
		shiftOpen = true;
		shiftNumber++;
		receiptNumber = 0;
		shiftDate = DateTime.Now;
		Document($"OPEN SHIFT {shiftNumber}");
		return null;
	});

	public int report() => Call(() =>
	{
		if (In(Constants.LIBFPTR_PARAM_REPORT_TYPE) == Constants.LIBFPTR_RT_X)
		{
			Print($"X REPORT shift {shiftNumber} {(shiftOpen ? "open" : "closed")}, receipts {receiptNumber}, cash {cash:0.00}");
			return null;
		}
		if (!shiftOpen) return shiftClosed;
		if (receiptType != null) return receiptOpen;
		shiftOpen = false;
		shiftDate = DateTime.Now;
		Document($"CLOSE SHIFT {shiftNumber}, receipts {receiptNumber}, cash {cash:0.00}");
		return null;
	});

	public int cashIncome() => Call(() => MoveCash(In(Constants.LIBFPTR_PARAM_SUM), "CASH IN"));

	public int cashOutcome() => Call(() => MoveCash(-In(Constants.LIBFPTR_PARAM_SUM), "CASH OUT"));

	public int queryData() => Call(() =>
	{
		switch ((int)In(Constants.LIBFPTR_PARAM_DATA_TYPE))
		{
			case Constants.LIBFPTR_DT_STATUS:
				output[65603] = "ATOL stand-in";
				break;
			case Constants.LIBFPTR_DT_RECEIPT_STATE:
				output[65597] = receiptNumber;
				break;
			case Constants.LIBFPTR_DT_SHIFT_STATE:
				output[Constants.LIBFPTR_PARAM_SHIFT_STATE] = shiftOpen ? 1u : 0u;
				output[Constants.LIBFPTR_PARAM_SHIFT_NUMBER] = shiftNumber;
				output[Constants.LIBFPTR_PARAM_DATE_TIME] = shiftDate;
				break;
			default:
				output[Constants.LIBFPTR_PARAM_SUM] = cash;
				break;
		}
		return null;
	});

	public int fnQueryData() => Call(() =>
	{
		if (In(Constants.LIBFPTR_PARAM_FN_DATA_TYPE) == Constants.LIBFPTR_FNDT_REG_INFO)
		{
			output[1209] = 120u;
			return null;
		}
		output[65598] = documentNumber;
		output[65626] = fiscalSign;
		output[Constants.LIBFPTR_PARAM_DATE_TIME] = documentDate;
		return null;
	});

	public int utilFormTlv() => Call(() =>
	{
		var tlv = new List<byte>();
		foreach (var (tag, value) in input)
		{
			byte[] data = value is DateTime date
				? BitConverter.GetBytes((uint)new DateTimeOffset(date).ToUnixTimeSeconds())
				: Encoding.UTF8.GetBytes($"{value}");
			tlv.AddRange(BitConverter.GetBytes((ushort)tag));
			tlv.AddRange(BitConverter.GetBytes((ushort)data.Length));
			tlv.AddRange(data);
		}
		output[Constants.LIBFPTR_PARAM_TAG_VALUE] = tlv.ToArray();
		return null;
	});

	public int openReceipt() => Call(() =>
	{
		if (!shiftOpen) return shiftClosed;
		if (receiptType != null) return receiptOpen;
		receiptType = (int)In(Constants.LIBFPTR_PARAM_RECEIPT_TYPE);
		receiptEmail = input.GetValueOrDefault(1008) as string;
		items.Clear();
		itemsSum = 0;
		total = null;
		Array.Clear(payments);
		return null;
	});

	public int registration() => Call(() =>
	{
		if (receiptType == null) return receiptClosed;
		double price = In(Constants.LIBFPTR_PARAM_PRICE), quantity = In(Constants.LIBFPTR_PARAM_QUANTITY), discount = In(65562);
		double sum = Math.Round(price * quantity - discount, 2);
		itemsSum += sum;
		object? unit = input.TryGetValue(2108, out var code) ? $"unit {code}" : input.GetValueOrDefault(1197);
		items.Add($"{input.GetValueOrDefault(Constants.LIBFPTR_PARAM_COMMODITY_NAME)} {price:0.00} x {quantity} {unit}"
			+ (discount != 0 ? $" - {discount:0.00}" : "") + $" = {sum:0.00} {taxes[(int)In(Constants.LIBFPTR_PARAM_TAX_TYPE)]}");
		return null;
	});

	public int receiptTotal() => Call(() =>
	{
		if (receiptType == null) return receiptClosed;
		total = In(Constants.LIBFPTR_PARAM_SUM);
		return null;
	});

	public int payment() => Call(() =>
	{
		if (receiptType == null) return receiptClosed;
		payments[(int)In(Constants.LIBFPTR_PARAM_PAYMENT_TYPE)] += In(Constants.LIBFPTR_PARAM_PAYMENT_SUM);
		return null;
	});

	public int closeReceipt() => Call(() =>
	{
		if (receiptType is not int type) return receiptClosed;
		double due = Math.Round(total ?? itemsSum, 2), paidSum = payments.Sum(), change = Math.Round(paidSum - due, 2);
		if (change < 0) return (44, $"Сумма оплаты меньше итога чека: оплачено {paidSum:0.00}, итог {due:0.00}");
		int sign = type is Constants.LIBFPTR_RT_SELL or Constants.LIBFPTR_RT_SELL_CORRECTION ? 1 : -1;
		var cashError = MoveCash(sign * (payments[Constants.LIBFPTR_PT_CASH] - change), null);
		if (cashError != null) return cashError;
		receiptNumber++;
		receiptType = null;
		string paid = string.Join(", ", payments.Select((sum, i) => sum != 0 ? $"{paymentTypes[i]} {sum:0.00}" : null).OfType<string>());
		Document($"{receiptTypes[type]} RECEIPT {receiptNumber}: " + string.Join("; ", [.. items, $"total {due:0.00}", paid, $"change {change:0.00}"])
			+ (receiptEmail != null ? $"; electronic receipt to {receiptEmail}" : ""));
		return null;
	});

	public int cancelReceipt() => Call(() =>
	{
		if (receiptType == null) return receiptClosed;
		receiptType = null;
		Print("RECEIPT CANCELLED");
		return null;
	});

	public int checkDocumentClosed() => Call(() =>
	{
		output[Constants.LIBFPTR_PARAM_DOCUMENT_CLOSED] = receiptType == null;
		// Always reports the document as printed; the real call asks the device, which can report
		// that printing did not finish, for example when it runs out of paper.
		output[Constants.LIBFPTR_PARAM_DOCUMENT_PRINTED] = true;
		return null;
	});

	/// <summary>
	/// Does nothing; the real call resumes printing a document whose printing was interrupted.
	/// </summary>
	public int continuePrint() => Call(() => null);

	private int Call(Func<(int Code, string Text)?> action)
	{
		output.Clear();
		var result = action();
		input.Clear();
		(error, errorText) = result ?? (0, "Ошибок нет");
		return result == null ? 0 : -1;
	}

	private double In(int paramId) => Convert.ToDouble(input.GetValueOrDefault(paramId) ?? 0);

	// Денежный ящик: sum > 0 вносит, sum < 0 выносит; printed, when a title is given
	private (int, string)? MoveCash(double sum, string? title)
	{
		if (Math.Round(cash + sum, 2) < 0) return (47, $"Не хватает наличности в денежном ящике: {cash:0.00}");
		cash = Math.Round(cash + sum, 2);
		if (title != null) Print($"{title} {Math.Abs(sum):0.00}, cash {cash:0.00}");
		return null;
	}

	private void Document(string text)
	{
		documentNumber++;
		documentDate = DateTime.Now;
		// The fiscal sign here is a hash of the document text; on a real register it comes from
		// the fiscal storage.
		fiscalSign = BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes($"{documentNumber} {documentDate:O} {text}"))).ToString();
		Print($"DOCUMENT {documentNumber} {text}, fiscal sign {fiscalSign}");
	}

	private void Print(string text) => Console.WriteLine($"[KKT {DateTime.Now:dd.MM.yyyy HH:mm}] {text}, operator {operatorName}");
}
