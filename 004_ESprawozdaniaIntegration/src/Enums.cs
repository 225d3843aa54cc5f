using System;

namespace ESprawozdania.Integration
{
    /// <summary>
    /// Spawdozdanie finansowe
    /// </summary>
    public enum FinancialReportType
    {
        /// <summary>
        /// Bilans
        /// </summary>
        BalanceSheet,
        /// <summary>
        /// Rachunek zysków i strat (wariant porównawczy)
        /// </summary>
        IncomeStatementByFunction,
        /// <summary>
        /// Rachunek zysków i strat (wariant porównawczy)
        /// </summary>
        IncomeStatementComparative,
        /// <summary>
        /// Zestawienie zmian w kapitale (funduszu) własnym
        /// </summary>
        ChangesInEquity,
        /// <summary>
        /// Rachunek przepływów pieniężnych (wariat metody bezpośredniej)
        /// </summary>
        CashFlowDirect,
        /// <summary>
        /// Rachunek przepływów pieniężnych (wariat metody pośredniej)
        /// </summary>
        CashFlowIndirect,
        /// <summary>
        /// Rachunek zysków i strat (wariant kalkulacyjny)
        /// </summary>
        IncomeStatement
    }

    /// <summary>
    /// Typ załącznika
    /// </summary>
    public enum DocumentTypeAttachment
    {
        /// <summary>
        /// Sprawozadanie finansowe
        /// </summary>
        FinancialStatement,
        /// <summary>
        /// Sprawozdanie biegłego rewidenta w sprawie zgodności z prawem sprawozdania finansowego
        /// </summary>
        AuditorsReport,
        /// <summary>
        /// Uchwała organu zatwierdzającego o zatwierdzeniu sprawozdania finansowego
        /// </summary>
        StatementApprovalAct,
        /// <summary>
        /// Uchwała organu zatwierdzającego o podziale zysku /  pokryciu straty
        /// </summary>
        ProfitAllotmentAct,
        /// <summary>
        /// Sprawozdanie z działalności
        /// </summary>
        ManagementReport,
        /// <summary>
        /// Informacja o wysokości oraz rodzajach wynagrodzeń, zapomóg, nagród o charakterze pozaregulaminowym oraz innych świadczeń wypłaconych w formie pieniężnej z przeznaczeniem dla poszczególnych członków organów zarządzających i nadzorujących
        /// </summary>
        PaymentsToPublicAdministration,
        /// <summary>
        /// Skonsolidowane sprawozdanie finansowe
        /// </summary>
        ConsolidatedFinancialStatement,
        /// <summary>
        /// Sprawozdanie biegłego rewidenta w sprawie zgodności z prawem skonsolidowanego sprawozdania finansowego
        /// </summary>
        ConsolidatedAuditorsReport,
        /// <summary>
        /// Uchwała organu zatwierdzającego o zatwierdzeniu skonsolidowanego sprawozdania finansowego
        /// </summary>
        ConsolidatedAprovalAct,
        /// <summary>
        /// Sprawozdanie z z działalności jednostki dominującej
        /// </summary>
        ParentUndertakingManagementReport,
        /// <summary>
        /// Informacja o wysokości oraz rodzajach wynagrodzeń, zapomóg, nagród o charakterze pozaregulaminowym oraz innych świadczeń wypłaconych w formie pieniężnej z przeznaczeniem dla poszczególnych członków organów zarządzających i nadzorujących (Skonsolidowany)
        /// </summary>
        ConsolidatedPaymentsToPublicAdministration,
        /// <summary>
        /// Informacja o braku obowiązku badania rocznego sprawozdania finansowego
        /// </summary>
        NoObligationForFinancialStatement,
        /// <summary>
        /// Inny załącznik
        /// </summary>
        Other
    }

    /// <summary>
    /// Typ podmiotu sprawozdania 
    /// </summary>
    public enum FinancialStatementType
    {
        /// <summary>
        /// Duża jednostka
        /// </summary>
        LargeUnit,
        /// <summary>
        /// Mała jednostka
        /// </summary>
        SmallUnit,
        /// <summary>
        /// Mikro jednostka
        /// </summary>
        MicroUnit,
        /// <summary>
        /// Sprawozdanie jednostki skonsolidowanej
        /// </summary>
        Consolidated, 
        /// <summary>
        /// Organizacja pozarządowa (o zasadach rachunkowości innych niż określone we właściwym załączniku Ustawy)
        /// </summary>
        NonGovernmentalOrganizations,
        /// <summary>
        /// Emitent papierów wartościowych
        /// </summary>
        Emitent
    }

    /// <summary>
    /// Status sprawozdania finansowego
    /// </summary>
    public enum FinancialStatementStatus
    {
        /// <summary>
        /// Sprawozdanie jeszcze w buforze (nie podpisane)
        /// </summary>
        Buffer,
        /// <summary>
        /// Sprawozdanie zatwierdzone
        /// </summary>
        Approved,
        /// <summary>
        /// Sprawozdanie podpisane
        /// </summary>
        Signed,
        /// <summary>
        /// Sprawozdanie wysłane
        /// </summary>
        Submitted,
        /// <summary>
        /// Sprawozdanie anulowane
        /// </summary>
        Cancelled,
        /// <summary>
        /// Sprawozdanie w trakcie podpisywania
        /// </summary>
        Signing,
    }
}
