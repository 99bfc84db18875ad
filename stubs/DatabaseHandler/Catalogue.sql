-- Stand-in for the maker's product catalogue: its schema in the plainest form that the catalogue
-- replacement (SqliteDatabaseHandler) reads. Columns that DevLayer unboxes as int are declared INT,
-- which System.Data.SQLite hands back as Int32.
CREATE TABLE Products (
    DeviceId INT PRIMARY KEY,
    Name TEXT NOT NULL,
    Version TEXT NOT NULL,
    Protocol TEXT NOT NULL DEFAULT '',
    SUBMB TEXT NOT NULL DEFAULT '',
    FamilyTypeId INT,
    SupportsTraceability INT NOT NULL DEFAULT 0,
    Obsolete INT NOT NULL DEFAULT 0,
    SupportsUuFile INT NOT NULL DEFAULT 0,
    FirmwareUpdateAccessLevel INT,
    FirmwareUpdatePassword TEXT,
    DiagnosticsFile TEXT
);

CREATE TABLE AccessLevels (
    DeviceId INT NOT NULL REFERENCES Products(DeviceId),
    ReportingCode INT NOT NULL,
    Name TEXT NOT NULL,
    PasswordEnc TEXT NOT NULL
);

CREATE TABLE Features (
    DeviceId INT NOT NULL REFERENCES Products(DeviceId),
    FeatureID TEXT NOT NULL,
    FeatureType INT NOT NULL DEFAULT 0,
    FeatureValue INT,
    Script TEXT NOT NULL DEFAULT '',
    AccessLevelID INT,
    Expert INT NOT NULL DEFAULT 1,
    Engineering INT NOT NULL DEFAULT 1
);

CREATE TABLE FeatureParameters (
    DeviceId INT NOT NULL REFERENCES Products(DeviceId),
    FeatureID TEXT NOT NULL,
    Name TEXT NOT NULL,
    Value TEXT NOT NULL
);

CREATE TABLE DeviceParameters (
    DeviceId INT NOT NULL REFERENCES Products(DeviceId),
    Name TEXT NOT NULL,
    Value TEXT NOT NULL
);
