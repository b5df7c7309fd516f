-- A small sample database for the QueryDB stand-in, and the database that keeps SharePoint's lists.
CREATE DATABASE shop;
CREATE TABLE shop.customers (
	id INT PRIMARY KEY,
	name VARCHAR(100) NOT NULL,
	city VARCHAR(50),
	phone CHAR(20),
	balance DECIMAL(10, 2),
	created DATETIME
);
CREATE TABLE shop.orders (
	id INT PRIMARY KEY,
	customer_id INT NOT NULL,
	total DECIMAL(10, 2),
	shipped BIT,
	shipCity VARCHAR(50),
	notes TEXT
);
INSERT INTO shop.customers VALUES (1, 'Ada', 'Paris', '555-0101', 120.50, '2013-07-01 10:00:00'), (2, 'Ben', 'Rome', NULL, 0, '2013-07-02 11:30:00');
INSERT INTO shop.orders VALUES (10, 1, 99.90, 1, 'Paris', NULL), (11, 2, 15.00, 0, 'Milan', 'gift');

CREATE DATABASE lists;
CREATE TABLE lists.Orders (
	ID INT PRIMARY KEY COMMENT 'ID',
	Title VARCHAR(255) COMMENT 'Title',
	OrderCity VARCHAR(50) COMMENT 'City',
	ShipCity VARCHAR(50) COMMENT 'City',
	Amount DECIMAL(10, 2)
);

-- The service's own account, and a SQL login for connection strings that name one.
CREATE USER 'queryservice'@'%' IDENTIFIED BY 'queryservice';
GRANT SELECT ON *.* TO 'queryservice'@'%';
CREATE USER 'reader'@'%' IDENTIFIED BY 'reader';
GRANT SELECT ON shop.* TO 'reader'@'%';
