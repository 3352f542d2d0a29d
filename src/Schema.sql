-- The tables that the service reads and writes. Each campaign <pid> has its own pair
-- Process_<pid>_Master and CAMPAIGN_<pid>_MAPPING, shown here for campaign 1.
CREATE TABLE process (pid INT PRIMARY KEY, process_status INT, Check_DNC BIT);
CREATE TABLE Company_Setup (ELVARO_API_EMAIL_ID VARCHAR(100), ELVARO_API_KEY VARCHAR(100), ELVARO_DND_API VARCHAR(255));
CREATE TABLE Process_1_Master (Master_Id INT PRIMARY KEY, Phone_No VARCHAR(20));
CREATE TABLE CAMPAIGN_1_MAPPING (Customer_Id INT, Do_Not_Call BIT);
