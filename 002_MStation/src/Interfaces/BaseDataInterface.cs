/*
 * Base for data-backed endpoints: it keeps the configuration section and builds a pooled SQLite
 * connector for the database file named by the DB setting, which sits beside the executable.
 */
using MStation.LocalData;
using Microsoft.Extensions.Configuration;

namespace MStation.Interfaces;

public class BaseDataInterface : BaseInterface
{
    protected readonly IConfigurationSection conf;
    protected readonly SQLiteConnector dbc;

    public BaseDataInterface(IConfigurationSection conf)
    {
        this.conf = conf;
        string binDir = Path.GetDirectoryName(Environment.ProcessPath) ?? "";
        string connectionString = $"Data Source={binDir}/{conf["DB"]};Pooling=true;FailIfMissing=false;";
        this.dbc = new SQLiteConnector(connectionString);
    }
}
