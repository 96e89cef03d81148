/*
 * Records for one receipt line item and the amount of each payment kind.
 */
namespace BrivaBex;


public record RegistrationData(
	string Name,
	double Price,
	double Discount,
	double Quantity,
	TaxType TaxType,
	Unit Unit,
	string? UnitStr,
	bool Prepaid,
	bool Payment
);

public record PaymentData(
	double Cash,
	double Bank,
	double Prepaid,
	double Credit,
	double Total
);
