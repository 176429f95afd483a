-- The tables of the back end: the content tree (Item, Content), access levels (ItemRole) and the
-- sort index (ItemIndexCatalog, ItemIndex). Written for SQLite.
CREATE TABLE Content (
    ID INTEGER PRIMARY KEY,
    ContentType VARCHAR(255) NOT NULL,
    SerializedData TEXT
);

CREATE TABLE Item (
    ID INTEGER PRIMARY KEY,
    Name VARCHAR(255),
    ItemType VARCHAR(255),
    ParentID INT REFERENCES Item (ID),
    ContentID INT REFERENCES Content (ID)
);

CREATE TABLE ItemRole (
    ItemID INT NOT NULL,
    RoleName VARCHAR(255) NOT NULL,
    AccessLevel INT NOT NULL,
    PRIMARY KEY (ItemID, RoleName)
);

CREATE TABLE ItemIndexCatalog (
    SortKey INT PRIMARY KEY,
    DataType INT NOT NULL
);

CREATE TABLE ItemIndex (
    ID INT NOT NULL,
    SortKey INT NOT NULL,
    SortValueStr VARCHAR(4000),
    SortValueDate DATETIME,
    SortValueInt INT
);
