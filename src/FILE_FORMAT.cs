namespace TaldaRio
{
    /// <summary>
    /// The data format numbers that TestDatabaseConnections tests by. They are the same numbers
    /// BuildQuery switches on, since both read the one /FMT value.
    /// </summary>
    public enum FILE_FORMAT
    {
        DWET_MDB = 1,
        DWET_EXCEL = 8,
        DWET_ORACLENAT = 17,
        DWET_SQLSERVER = 18,
        DWET_ODBCAZURE = 23,
        DWET_ACCESSODBC = 24,
        DWET_EXCELODBC = 25,
        DWET_SQLAZURE = 26,
        DWET_SQLNATIVE = 28,
        DWET_ACCDB = 32,
        DWET_EXCEL2007 = 33,
        DWET_VERTICA = 42,
        DWET_ORACLENATBIGINT = 43
    }
}
