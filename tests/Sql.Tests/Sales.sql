-- Test database for the SQL Server granular recovery tests: two tables with rows, a view, a procedure and a user
CREATE TABLE [dbo].[Customers] ([Id] int NOT NULL, [Name] nvarchar(50) NULL, [City] nvarchar(50) NULL)
GO
INSERT INTO [dbo].[Customers] ([Id], [Name], [City]) VALUES (1, N'Alice', N'Oslo')
INSERT INTO [dbo].[Customers] ([Id], [Name], [City]) VALUES (2, N'Bob', N'Bergen')
GO
CREATE TABLE [dbo].[Orders] ([OrderId] int NOT NULL, [CustomerId] int NOT NULL, [Item] nvarchar(50) NULL)
GO
INSERT INTO [dbo].[Orders] ([OrderId], [CustomerId], [Item]) VALUES (10, 1, N'Lamp')
INSERT INTO [dbo].[Orders] ([OrderId], [CustomerId], [Item]) VALUES (11, 2, N'Desk')
INSERT INTO [dbo].[Orders] ([OrderId], [CustomerId], [Item]) VALUES (12, 1, N'Chair')
GO
CREATE VIEW [dbo].[CustomerOrders] AS SELECT c.[Name], o.[Item] FROM [dbo].[Customers] c JOIN [dbo].[Orders] o ON o.[CustomerId] = c.[Id]
GO
CREATE PROCEDURE [dbo].[GetCustomer] @Id int AS SELECT [Name], [City] FROM [dbo].[Customers] WHERE [Id] = @Id
GO
CREATE USER [report_user] WITHOUT LOGIN
GO
