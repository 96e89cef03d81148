/*
 * Wraps an IKKT device with operator-scoped commands. Every method except OpenConnection and
 * GetName first logs the operator in through OperatorLogin and stops with that error if it fails.
 * Results come back as KktResult or Error, where a null error means success. The four receipt
 * methods share kkt.Receipt: its third argument is true only for the two correction methods and
 * its fourth only for the two return methods.
 */
using System.Linq;

namespace BrivaBex.Console;

internal class KktManager
{
    private readonly IKKT kkt;

    public KktManager(IKKT kkt)
    {
        this.kkt = kkt;
    }

    public Error OpenConnection()
    {
        return kkt.Open();
    }

    public (Error Error, string Name) GetName()
    {
        return kkt.GetName();
    }

    /// <summary>
    /// Runs CloseShift first, so a new shift is always opened from a closed state. If that close
    /// step fails, its result is returned and no shift is opened.
    /// </summary>
    public KktResult OpenShift(string operatorName)
    {
        var res = CloseShift(operatorName);
        if (res.Error != null) return res;

        return kkt.OpenShift();
    }

    public KktResult CloseShift(string operatorName)
    {
        var err = kkt.OperatorLogin(operatorName);
        if (err != null) return new KktResult(err);
        var res = kkt.ShiftStatus();
        if (res.Error != null) return res;

        // Closes the shift when the status carries no shift at all or any state other than
        // Shift_Closed. An already-closed shift returns the status result itself.
        if (res.Shift is null or not { State: ShiftState.Shift_Closed })
        {
            res = kkt.CloseShift();
        }

        return res;
    }

    public KktResult XReport(string operatorName)
    {
        var err = kkt.OperatorLogin(operatorName);
        if (err != null) return new KktResult(err);
        err = kkt.XReport();
        if (err != null) return new KktResult(err);
        return new KktResult();
    }

    public KktResult CashIncome(string operatorName, double sum)
    {
        // A zero or negative sum is rejected with code 0 before the device is touched. Only the
        // error from the device call is kept; its other result data is dropped.
        if (sum <= 0) return new KktResult(new Error(0, "Sum should be positive"));
        var err = kkt.OperatorLogin(operatorName);
        if (err != null) return new KktResult(err);
        err = kkt.CashIncome(sum).Error;
        if (err != null) return new KktResult(err);
        return new KktResult();
    }
    
    public KktResult CashOutcome(string operatorName, double sum)
    {
        if (sum <= 0) return new KktResult(new Error(0, "Sum should be positive"));
        var err = kkt.OperatorLogin(operatorName);
        if (err != null) return new KktResult(err);
        err = kkt.CashOutcome(sum).Error;
        if (err != null) return new KktResult(err);
        return new KktResult();
    }

    /// <summary>
    /// Decimal amounts are cast to double for the device API. The email flag is true only for a
    /// non-blank address, and the address is passed either way.
    /// </summary>
    public KktResult CreateSell(string operatorName, CreateSellRequest request)
    {
        if (!request.Validate())
            return new KktResult(new Error(0, "Invalid request data"));

        var err = kkt.OperatorLogin(operatorName);
        if (err != null) return new KktResult(err);

        return kkt.Receipt(
            request.Products.Select(a => new RegistrationData(
                a.Name, (double)a.Price, (double)a.Discount, (double)a.Quantity, a.TaxType, a.UnitId,
                a.UnitSymbol, a.Prepaid, false)),
            new PaymentData((double)request.CashSum, (double)request.BankSum, (double)request.Prepaid,
                (double)request.Credit, (double)request.Total),
            false, false, !string.IsNullOrWhiteSpace(request.BuyerEmail), request.BuyerEmail);
    }
    
    public KktResult CreateSellReturn(string operatorName, CreateSellReturnRequest request)
    {
        if (!request.Validate())
            return new KktResult(new Error(0, "Invalid request data"));

        var err = kkt.OperatorLogin(operatorName);
        if (err != null) return new KktResult(err);

        // Return receipts send a zero discount and Prepaid false per item, with the item's Payment
        // flag. Prepaid and total are zero in the payment data.
        return kkt.Receipt(
            request.Products.Select(a => new RegistrationData(
                a.Name, (double)a.Price, 0, (double)a.Quantity, a.TaxType, a.UnitId,
                a.UnitSymbol, false, a.Payment)),
            new PaymentData((double)request.CashSum, (double)request.BankSum, 0,
                (double)request.Credit, 0),
            false, true, !string.IsNullOrWhiteSpace(request.BuyerEmail), request.BuyerEmail);
    }
    
    public KktResult CreateSellCorrection(string operatorName, CreateSellCorrectionRequest request)
    {
        if (!request.Validate())
            return new KktResult(new Error(0, "Invalid request data"));
        
        var err = kkt.OperatorLogin(operatorName);
        if (err != null) return new KktResult(err);

        // Corrections register no items, only the cash and bank sums. Prepaid, credit and total
        // are all zero, and no buyer email is sent.
        return kkt.Receipt(
            Enumerable.Empty<RegistrationData>(),
            new PaymentData(
                (double)request.CashSum, (double)request.BankSum, 0, 0, 0),
            true, false, false, null);
    }
    
     public KktResult CreateSellReturnCorrection(string operatorName, CreateSellReturnCorrectionRequest request)
    {
        if (!request.Validate())
            return new KktResult(new Error(0, "Invalid request data"));
        
        var err = kkt.OperatorLogin(operatorName);
        if (err != null) return new KktResult(err);

        return kkt.Receipt(
            Enumerable.Empty<RegistrationData>(),
            new PaymentData(
                (double)request.CashSum, (double)request.BankSum, 0, 0, 0),
            true, true, false, null);
    }
     
}
