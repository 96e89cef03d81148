/*
 * Drives a fiscal cash register through one shared driver object. Each operation sets parameters
 * on that object, calls a driver method, and reads the results back from the same object, so every
 * set-call-read sequence depends on that shared state. HandleResult turns a negative driver return
 * code into an Error and otherwise yields null. Shift and receipt operations run as a chain:
 * driver action, CheckDocumentClosed, DocumentStatus, then ShiftStatus, stopping at the first
 * error. Receipt opens the receipt, registers each item, totals, pays and closes, and cancels the
 * open receipt on any failure up to closing.
 */
using Atol.Drivers10.Fptr;

using System;
using System.Collections.Generic;

namespace BrivaBex;

/// <summary>
/// ККТ
/// </summary>
public class KKT : IKKT, IDisposable
{
	/// <summary>
	/// Holds both input parameters and query results between calls, so one method's setParam values
	/// and its later getParam reads belong to the same sequence on this instance.
	/// </summary>
	private readonly IFptr fptr;

	public KKT()
	{
		// Creating the driver is the only setup done here, and the driver version is printed to
		// the console.
		fptr = new Fptr();
		Console.WriteLine("Driver initialized. Version: " + fptr.version());
	}

	public Error Open()
	{
		return HandleResult(fptr.open());
	}

	/// <summary>
	/// Получить наименование из статуса ККТ
	/// </summary>
	public (Error? Error, string? Name) GetName()
	{
		fptr.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_STATUS);
		// The name is read from result parameter 65603 only after the status query succeeds.
		Error error = HandleResult(fptr.queryData());
		if (error != null) return (error, null);
		return (null, fptr.getParamString(65603));
	}

	/// <summary>
	/// Авторизовать операциониста
	/// </summary>
	/// <param name="name">Имя оператора</param>
	/// <param name="inn">ИНН оператора</param>
	public Error OperatorLogin(string name, string? inn = null)
	{
		fptr.setParam(1021, name);
		// A null or blank INN is not sent, so only the operator name goes with the login.
		if (!string.IsNullOrWhiteSpace(inn))
			fptr.setParam(1203, inn);
		return HandleResult(fptr.operatorLogin());
	}

	/// <summary>
	/// Открыть смену
	/// </summary>
	public KktResult OpenShift()
	{
		KktResult result = new();
		result.Error = HandleResult(fptr.openShift());
		if (result.Error != null)
			return result;

		// false means an unclosed document is not cancelled here; only unfinished printing is
		// resumed.
		result.Error = CheckDocumentClosed(false);
		if (result.Error != null)
			return result;

		(result.Error, result.Document) = DocumentStatus(false);
		if (result.Error != null)
			return result;

		// Only Error and Shift are copied, so Document keeps the value set above.
		KktResult shift = ShiftStatus();
		result.Error = shift.Error;
		result.Shift = shift.Shift;
		return result;
	}

	/// <summary>
	/// Закрыть смену
	/// </summary>
	public KktResult CloseShift()
	{
		KktResult result = new();
		// Closing a shift is issued as a report of the close-shift type and followed by the same
		// checks as OpenShift.
		fptr.setParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, Constants.LIBFPTR_RT_CLOSE_SHIFT);
		result.Error = HandleResult(fptr.report());
		if (result.Error != null)
			return result;

		result.Error = CheckDocumentClosed(false);
		if (result.Error != null)
			return result;

		(result.Error, result.Document) = DocumentStatus(false);
		if (result.Error != null)
			return result;

		KktResult shift = ShiftStatus();
		result.Error = shift.Error;
		result.Shift = shift.Shift;
		return result;
	}

	/// <summary>
	/// Добавить в кассу денег
	/// </summary>
	/// <param name="sum">Сумма</param>
	/// <returns>В кассе стало денег</returns>
	public (Error? Error, double? Sum) CashIncome(double sum, bool electronically = false)
	{
		fptr.setParam(Constants.LIBFPTR_PARAM_SUM, sum);
		if (electronically)
			fptr.setParam(65902, true);
		Error error = HandleResult(fptr.cashIncome());
		if (error != null) return (error, null);
		// Returns the cash total queried after the operation, not the amount passed in.
		return CashSum();
	}

	/// <summary>
	/// Mirrors CashIncome but takes money out, then returns the remaining cash total.
	/// </summary>
	public (Error? Error, double? Sum) CashOutcome(double sum, bool electronically = false)
	{
		fptr.setParam(Constants.LIBFPTR_PARAM_SUM, sum);
		if (electronically)
			fptr.setParam(65902, true);
		Error error = HandleResult(fptr.cashOutcome());
		if (error != null) return (error, null);
		return CashSum();
	}

	/// <summary>
	/// X-отчет
	/// </summary>
	public Error XReport()
	{
		fptr.setParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, Constants.LIBFPTR_RT_X);
		return HandleResult(fptr.report());
	}

	public KktResult Receipt(IEnumerable<RegistrationData> registrationData, PaymentData paymentData,
		bool isCorrection, bool isReturn, bool electronically, string? phoneOrEmail)
	{
		KktResult result = new KktResult();

		result.Error = OpenReceipt(isCorrection, isReturn, electronically, phoneOrEmail);
		if (result.Error != null) return ReceiptError(result);

		foreach (RegistrationData data in registrationData)
		{
			result.Error = Registration(data);
			if (result.Error != null) return ReceiptError(result);
		}

		// For a correction the receipt total is first set to Cash plus Bank; for example, Cash 100
		// and Bank 50 send 150 before Total(paymentData.Total) runs.
		if (isCorrection)
		{
			fptr.setParam(Constants.LIBFPTR_PARAM_SUM, paymentData.Cash + paymentData.Bank);
			result.Error = HandleResult(fptr.receiptTotal());
			if (result.Error != null) return ReceiptError(result);
		}

		result.Error = Total(paymentData.Total);
		if (result.Error != null) return ReceiptError(result);

		result.Error = Payment(paymentData);
		if (result.Error != null) return ReceiptError(result);

		result.Error = CloseReceipt();
		if (result.Error != null) return ReceiptError(result);

		// From here on ReceiptError is not used, because CheckDocumentClosed itself cancels a
		// receipt that did not close.
		result.Error = CheckDocumentClosed(true);
		if (result.Error != null)
			return result;

		(result.Error, result.Document) = DocumentStatus(true);
		if (result.Error != null)
			return result;

		// Only the shift part is taken from ShiftStatus; its Error is not copied.
		result.Shift = ShiftStatus().Shift;

		return result;
	}

	// статусы

	public (Error? Error, uint? Status) ReceiptStatus()
	{
		fptr.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_RECEIPT_STATE);
		Error error = HandleResult(fptr.queryData());
		if (error != null) return (error, null);
		// The receipt state is returned as the raw integer from result parameter 65597.
		uint status = fptr.getParamInt(65597);
		return (null, status);
	}

	public (Error? Error, DocumentStatus Document) DocumentStatus(bool isReceipt)
	{
		uint? receiptStatus = null;
		// The receipt state is queried only for receipts; otherwise it stays null in the result.
		if (isReceipt)
		{
			Error error;
			(error, receiptStatus) = ReceiptStatus();
			if (error != null) return (error, null);
		}

		// Reads the number, fiscal sign and date of the last document from fiscal storage.
		fptr.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_LAST_DOCUMENT);
		Error error1 = HandleResult(fptr.fnQueryData());
		if (error1 != null) return (error1, null);
		uint documentNumber = fptr.getParamInt(65598);
		string fiscalSign = fptr.getParamString(65626);
		DateTime dateTime = fptr.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);
		return (null, new DocumentStatus(receiptStatus, documentNumber, fiscalSign, dateTime));
	}

	public KktResult ShiftStatus()
	{
		fptr.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_SHIFT_STATE);
		Error error = HandleResult(fptr.queryData());
		if (error != null) return new KktResult { Error = error };
		// The raw state is cast to ShiftState without checking that it is a defined member.
		uint state = fptr.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_STATE);
		uint shiftNumber = fptr.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_NUMBER);
		DateTime dateTime = fptr.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);
		return new KktResult { Shift = new ShiftStatus((ShiftState)state, shiftNumber, dateTime) };
	}

	public (Error? Error, double? Sum) CashSum()
	{
		fptr.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_CASH_SUM);
		Error error = HandleResult(fptr.queryData());
		if (error != null) return (error, null);
		double sum = fptr.getParamDouble(Constants.LIBFPTR_PARAM_SUM);
		return (null, sum);
	}

	private Error OpenReceipt(bool isCorrection, bool isReturn, bool electronically, string? phoneOrEmail)
	{
		if (isCorrection)
		{
			// Today's date is written as tag 1178 and an empty string as tag 1179, and utilFormTlv
			// packs them into bytes that are then read back from the tag value parameter.
			DateTime date = DateTime.Today;
			fptr.setParam(1178, date); // Отправить дату продажи для формирование тега 1178 
			fptr.setParam(1179, "");
			Error error = HandleResult(fptr.utilFormTlv());
			if (error != null) return error;

			byte[]? tlv = fptr.getParamByteArray(Constants.LIBFPTR_PARAM_TAG_VALUE);

			if (isReturn)
			{
				uint receiptType;

				fptr.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_REG_INFO);
				fptr.fnQueryData();

				// The receipt type for a return correction depends on registration parameter 1209:
				// the value 120 selects sell-return correction, and any other value selects buy
				// correction.
				if (fptr.getParamInt(1209) == 120)
					receiptType = Constants.LIBFPTR_RT_SELL_RETURN_CORRECTION;
				else
					receiptType = Constants.LIBFPTR_RT_BUY_CORRECTION;

				fptr.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, receiptType);
			}
			else
			{
				fptr.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, Constants.LIBFPTR_RT_SELL_CORRECTION);
			}

			// The TLV bytes built above are passed as 1174, with 1173 set to 0.
			fptr.setParam(1173, 0);
			fptr.setParam(1174, tlv);
		}
		else
		{
			// Outside corrections only the sell and sell-return types are used.
			int receiptType = isReturn ? Constants.LIBFPTR_RT_SELL_RETURN : Constants.LIBFPTR_RT_SELL;
			fptr.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, receiptType);
		}

		if (electronically) fptr.setParam(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, true);

		if (!string.IsNullOrWhiteSpace(phoneOrEmail))
			fptr.setParam(1008, phoneOrEmail);

		return HandleResult(fptr.openReceipt());
	}

	private Error Registration(RegistrationData data)
	{
		// Registration info is queried again for every item to get the value compared with 120
		// below.
		fptr.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_REG_INFO);
		fptr.fnQueryData();
		uint ffdVersion = fptr.getParamInt(1209);

		fptr.setParam(Constants.LIBFPTR_PARAM_COMMODITY_NAME, data.Name);
		fptr.setParam(Constants.LIBFPTR_PARAM_PRICE, data.Price);
		fptr.setParam(Constants.LIBFPTR_PARAM_QUANTITY, data.Quantity);
		// A zero discount is not sent.
		if (data.Discount != 0)
			fptr.setParam(65562, data.Discount);

		// A prepaid line uses the 110 or 120 variant of its VAT rate; Vat0 has no such variant,
		// and any other TaxType maps to no tax.
		int tax = data.TaxType switch
		{
			TaxType.Vat0 => Constants.LIBFPTR_TAX_VAT0,
			TaxType.Vat10 => data.Prepaid ? Constants.LIBFPTR_TAX_VAT110 : Constants.LIBFPTR_TAX_VAT10,
			TaxType.Vat20 => data.Prepaid ? Constants.LIBFPTR_TAX_VAT120 : Constants.LIBFPTR_TAX_VAT20,
			_ => Constants.LIBFPTR_TAX_NO,
		};
		fptr.setParam(Constants.LIBFPTR_PARAM_TAX_TYPE, tax);

		// The numeric unit is sent as 2108 only when 1209 reads 120 and Unit is a defined enum
		// member; otherwise the text unit goes as 1197, even if it is null.
		if (ffdVersion == 120 && Enum.IsDefined(typeof(Unit), data.Unit))
			fptr.setParam(2108, (int)data.Unit);
		else
			fptr.setParam(1197, data.UnitStr);

		if (data.Prepaid)
			fptr.setParam(1214, 2);
		if (data.Payment)
			fptr.setParam(1212, 10);
		return HandleResult(fptr.registration());
	}
	private Error Payment(PaymentData data)
	{
		Error error;
		// Each nonzero amount is sent as its own payment in the order cash, bank, prepaid, credit.
		// The first failure stops the rest, and if all amounts are zero no payment is sent and
		// null is returned.
		if (data.Cash != 0)
		{
			fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_CASH);
			fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, data.Cash);
			error = HandleResult(fptr.payment());
			if (error != null)
				return error;
		}

		if (data.Bank != 0)
		{
			fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_ELECTRONICALLY);
			fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, data.Bank);
			error = HandleResult(fptr.payment());
			if (error != null)
				return error;
		}

		if (data.Prepaid != 0)
		{
			fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_PREPAID);
			fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, data.Prepaid);
			error = HandleResult(fptr.payment());
			if (error != null)
				return error;
		}

		if (data.Credit != 0)
		{
			fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_CREDIT);
			fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, data.Credit);
			error = HandleResult(fptr.payment());
			if (error != null)
				return error;
		}

		return null;
	}
	private Error Total(double total)
	{
		// A total of zero skips the call and leaves the receipt total to the driver.
		if (total == 0) return null;
		fptr.setParam(Constants.LIBFPTR_PARAM_SUM, total);
		return HandleResult(fptr.receiptTotal());
	}
	private Error CloseReceipt()
	{
		return HandleResult(fptr.closeReceipt());
	}

	private Error CheckDocumentClosed(bool isReceipt)
	{
		Error error = HandleResult(fptr.checkDocumentClosed());
		if (error != null) return error;

		// A receipt that did not close is cancelled; the caller gets ReceiptCancelled, or the
		// cancel error if cancelling failed.
		if (isReceipt && !fptr.getParamBool(Constants.LIBFPTR_PARAM_DOCUMENT_CLOSED))
		{
			error = HandleResult(fptr.cancelReceipt());
			if (error != null) return error;
			return Error.ReceiptCancelled;
		}

		// A document that was closed but not fully printed has its printing continued.
		if (!fptr.getParamBool(Constants.LIBFPTR_PARAM_DOCUMENT_PRINTED))
			error = HandleResult(fptr.continuePrint());

		return null;
	}

	private Error HandleResult(int result)
	{
		// Any negative driver return counts as failure, and the code and text are read from the
		// driver right after.
		if (result < 0) return new Error(fptr.errorCode(), fptr.errorDescription());
		return null;
	}

	public void Dispose()
	{
		// Releases the driver, so the object can't be used after Dispose.
		fptr.destroy();
		GC.SuppressFinalize(this);
	}

	private KktResult ReceiptError(KktResult result)
	{
		// Cancels the open receipt and passes back the result with its original error.
		fptr.cancelReceipt();
		return result;
	}
}

/// <summary>
/// Carries an error or the shift and document status; the setters are internal, so callers outside
/// the assembly can only read them.
/// </summary>
public class KktResult
{
	public Error? Error { get; internal set; }
	public ShiftStatus? Shift { get; internal set; }
	public DocumentStatus? Document { get; internal set; }

	public KktResult() { }
	public KktResult(Error error) => Error = error;
}

public record PaymentResult(double Remainder, double Change);
