// Stand-in for the maker's DatabaseHandler: the product catalogue, read from an SQLite file of the
// schema in Catalogue.sql. The host names the file in DatabaseFile before first use.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace DatabaseHandler
{
    public class DatabaseException : Exception
    {
        public DatabaseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public static class Resources
    {
        public static string InternalStatic_UnableToRetrieveData => "Unable to retrieve data from the catalogue.";
    }

    public class SqliteDatabaseHandler : IDisposable
    {
        private static readonly object _lock = new object();
        private static SqliteDatabaseHandler _instance;
        private readonly SQLiteConnection _connection;
        private readonly string _file;
        private bool _disposed;

        private SqliteDatabaseHandler(string file)
        {
            _file = file;
            _connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = file, FailIfMissing = true }.ToString());
            _connection.Open();
        }

        /// <summary>
        /// The catalogue file that Instance opens.
        /// </summary>
        public static string DatabaseFile { get; set; }

        /// <summary>
        /// The catalogue named by DatabaseFile; a new one is opened when the setting changed or the
        /// last one was disposed. Throws FileNotFoundException when the file is missing.
        /// </summary>
        public static SqliteDatabaseHandler Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null || _instance._disposed || _instance._file != DatabaseFile)
                    {
                        if (DatabaseFile == null || !File.Exists(DatabaseFile))
                        {
                            throw new FileNotFoundException("The catalogue file is missing.", DatabaseFile);
                        }

                        _instance = new SqliteDatabaseHandler(DatabaseFile);
                    }

                    return _instance;
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                _connection.Dispose();
            }
        }

        public DataTable GetDeviceIdAndDataContainerFile(string displayName, string version, string protocol)
        {
            return Table("SELECT DeviceId, SUBMB, FamilyTypeId FROM Products WHERE Name = @name AND Version = @version AND Protocol = @protocol",
                ("@name", displayName), ("@version", version), ("@protocol", protocol));
        }

        public void GetDeviceProperties(int deviceId, ref bool supportsTraceability, ref bool obsolete, ref bool supportsUuFile)
        {
            var rows = Table("SELECT SupportsTraceability, Obsolete, SupportsUuFile FROM Products WHERE DeviceId = @id", ("@id", deviceId)).Rows;
            if (rows.Count == 0) return;
            supportsTraceability = Convert.ToBoolean(rows[0]["SupportsTraceability"]);
            obsolete = Convert.ToBoolean(rows[0]["Obsolete"]);
            supportsUuFile = Convert.ToBoolean(rows[0]["SupportsUuFile"]);
        }

        public bool GetFirmwareUpdateAccessLevel(int deviceId, ref int accessLevel, ref string password)
        {
            var rows = Table("SELECT FirmwareUpdateAccessLevel, FirmwareUpdatePassword FROM Products WHERE DeviceId = @id AND FirmwareUpdateAccessLevel IS NOT NULL",
                ("@id", deviceId)).Rows;
            if (rows.Count == 0) return false;
            accessLevel = (int)rows[0]["FirmwareUpdateAccessLevel"];
            password = rows[0]["FirmwareUpdatePassword"] as string ?? string.Empty;
            return true;
        }

        public DataTable GetFeaturesForDeviceEngineering(int deviceId, string protocol)
        {
            return Features("Engineering", deviceId, protocol);
        }

        public DataTable GetFeaturesForDeviceExpert(int deviceId, string protocol)
        {
            return Features("Expert", deviceId, protocol);
        }

        public string GetDiagnosticsFileForDevice(int deviceId)
        {
            var rows = Table("SELECT DiagnosticsFile FROM Products WHERE DeviceId = @id", ("@id", deviceId)).Rows;
            return rows.Count == 0 ? null : rows[0]["DiagnosticsFile"] as string;
        }

        public DataTable GetAccessLevelsForDevice(int deviceId)
        {
            return Table("SELECT ReportingCode, Name, PasswordEnc FROM AccessLevels WHERE DeviceId = @id ORDER BY ReportingCode", ("@id", deviceId));
        }

        public Dictionary<string, string> GetDeviceParameters(int deviceId)
        {
            var parameters = new Dictionary<string, string>();
            foreach (DataRow row in Table("SELECT Name, Value FROM DeviceParameters WHERE DeviceId = @id", ("@id", deviceId)).Rows)
            {
                parameters[(string)row["Name"]] = (string)row["Value"];
            }

            return parameters;
        }

        public Dictionary<string, Dictionary<string, string>> GetFeatureParameters(int deviceId)
        {
            var features = new Dictionary<string, Dictionary<string, string>>();
            foreach (DataRow row in Table("SELECT FeatureID, Name, Value FROM FeatureParameters WHERE DeviceId = @id", ("@id", deviceId)).Rows)
            {
                var featureId = (string)row["FeatureID"];
                if (!features.ContainsKey(featureId))
                {
                    features[featureId] = new Dictionary<string, string>();
                }

                features[featureId][(string)row["Name"]] = (string)row["Value"];
            }

            return features;
        }

        /// <summary>
        /// The features that the given profile sees, for a product of that protocol.
        /// </summary>
        private DataTable Features(string profileColumn, int deviceId, string protocol)
        {
            return Table("SELECT f.FeatureID, f.FeatureType, f.FeatureValue, f.Script, f.AccessLevelID FROM Features f " +
                         "JOIN Products p ON p.DeviceId = f.DeviceId " +
                         "WHERE f.DeviceId = @id AND p.Protocol = @protocol AND f." + profileColumn + " <> 0",
                ("@id", deviceId), ("@protocol", protocol));
        }

        private DataTable Table(string sql, params (string Name, object Value)[] parameters)
        {
            lock (_lock)
            {
                using (var command = new SQLiteCommand(sql, _connection))
                {
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Name, parameter.Value);
                    }

                    var table = new DataTable();
                    using (var reader = command.ExecuteReader())
                    {
                        table.Load(reader);
                    }

                    return table;
                }
            }
        }
    }
}
