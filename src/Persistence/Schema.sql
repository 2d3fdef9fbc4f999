-- One table per persistable class; the columns are its properties.
CREATE TABLE IF NOT EXISTS ContactInformation (
    GroupId INTEGER NOT NULL,
    UserType INTEGER NOT NULL,
    FirstName TEXT,
    LastName TEXT,
    EmailAddress TEXT,
    PhoneNumber TEXT,
    AlternatePhoneNumber TEXT,
    PreferredContactMethod TEXT,
    PreferredContactTimeFrame TEXT,
    PreferredContactTimeZone TEXT,
    PRIMARY KEY (GroupId, UserType)
);

CREATE TABLE IF NOT EXISTS ShippingAddressDetails (
    GroupId INTEGER NOT NULL PRIMARY KEY,
    Address1 TEXT,
    Address2 TEXT,
    Address3 TEXT,
    City TEXT,
    State TEXT,
    Zip TEXT,
    Country TEXT
);

CREATE TABLE IF NOT EXISTS GroupInformation (
    GroupId INTEGER NOT NULL,
    ServiceTag TEXT NOT NULL PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS AlertHistory (
    FireTime TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS CloudUITabs (
    TabName TEXT NOT NULL PRIMARY KEY,
    TabDisplayName TEXT,
    TabUrl TEXT,
    TabOrder INTEGER NOT NULL
);
