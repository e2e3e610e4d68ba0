namespace MarketExplorerWinForms.Helpers
{
    // نوع طلب المستخدم كما يصنفه UserRequestClassifier.
    public enum RequestType
    {
        Speculation,
        Investment,
        TechnicalAnalysis,
        Suggestion,
        Unknown
    }
}
