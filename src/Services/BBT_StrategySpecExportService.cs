namespace DalvaRia.Services;

public class BBT_StrategySpecExportService
{
    private readonly BBT_DatabaseService _db;

    public BBT_StrategySpecExportService(BBT_DatabaseService db)
    {
        _db = db;
    }

    public Task<string> ExportAsync(long strategyId) => throw new NotImplementedException("Strategy spec v1: apply and export");
}
