-- Sample data for a try: campaign 1 is checked, campaign 2 has DND checking off, campaign 3 has
-- no master table.
INSERT INTO Company_Setup VALUES ('dnd@example.com', 'sample-key', 'http://127.0.0.1:8086/dnd');
INSERT INTO process VALUES (1, 1, 1), (2, 1, 0), (3, 1, 1);
INSERT INTO Process_1_Master VALUES (1, '9810000001'), (2, '9810000002'), (3, 'no number'), (4, '9810000004');
INSERT INTO CAMPAIGN_1_MAPPING VALUES (1, NULL), (2, NULL), (3, NULL), (4, NULL);
CREATE TABLE Process_2_Master (Master_Id INT PRIMARY KEY, Phone_No VARCHAR(20));
CREATE TABLE CAMPAIGN_2_MAPPING (Customer_Id INT, Do_Not_Call BIT);
INSERT INTO Process_2_Master VALUES (1, '9810000001');
INSERT INTO CAMPAIGN_2_MAPPING VALUES (1, NULL);
