/*
 * Declares the cash register operations: each reports failure through an Error, and Receipt covers
 * a sale, a return and their corrections through the isCorrection and isReturn flags.
 */
using System.Collections.Generic;

namespace BrivaBex;

/// <summary>
/// ККТ
/// </summary>
public interface IKKT
{
	Error Open();
	(Error? Error, string? Name) GetName();
	Error OperatorLogin(string name, string? inn = null);
	KktResult ShiftStatus();
	KktResult OpenShift();
	KktResult CloseShift();
	Error XReport();
	(Error? Error, double? Sum) CashIncome(double sum, bool electronically = false);
	(Error? Error, double? Sum) CashOutcome(double sum, bool electronically = false);
	KktResult Receipt(IEnumerable<RegistrationData> registrationData, PaymentData paymentData,
		bool isCorrection, bool isReturn, bool electronically, string? phoneOrEmail);
}
