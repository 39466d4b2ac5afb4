CREATE TABLE IF NOT EXISTS SMSGateway
(
    Gateway_Id serial PRIMARY KEY,
    URL varchar(500) NOT NULL,
    User_Name varchar(100),
    Password varchar(100),
    Remark varchar(100),
    Parameters varchar(1000)
);

CREATE TABLE IF NOT EXISTS AlertTray
(
    TrayId serial PRIMARY KEY,
    Schedule_Date timestamp,
    IsStarted int NOT NULL DEFAULT 0,
    Status int NOT NULL DEFAULT 0,
    Remark varchar(500)
);

CREATE TABLE IF NOT EXISTS EventTransaction
(
    Transaction_Id serial PRIMARY KEY,
    Gateway_Id int NOT NULL REFERENCES SMSGateway (Gateway_Id),
    TrayId int REFERENCES AlertTray (TrayId),
    Alert_To varchar(100) NOT NULL,
    Message text NOT NULL,
    GUID varchar(100),
    SMSTemplate_Id varchar(100),
    Creation_Date timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    Status int NOT NULL DEFAULT 0,
    Remark text
);
