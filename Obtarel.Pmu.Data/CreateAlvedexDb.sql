-- Creates one partition database. MariaDB keeps every database in its own data directory, so the
-- data path {dbdatapath} and log path {dblogpath} from the settings are not used here.
CREATE DATABASE `{dbname}`
GO
