-- SharePoint content database, the part the 2010 and 2013+ forms share (test data).
-- Site collection sites/hr: root web HR with the library Shared Documents (Welcome.txt, Reports/Q1.bin) and the
-- list Tasks (items 1 and 2, item 1 with the attachment plan.txt); sub-web Team. The form scripts add AllLists and
-- the document content.
CREATE TABLE [dbo].[AllWebs] ([Id] uniqueidentifier NOT NULL, [SiteId] uniqueidentifier NOT NULL, [FullUrl] nvarchar(256) NOT NULL,
    [ParentWebId] uniqueidentifier NULL, [Title] nvarchar(255) NULL, [Description] nvarchar(max) NULL, [WebTemplate] int NOT NULL,
    [Language] int NOT NULL, [ProvisionConfig] smallint NOT NULL)
GO
CREATE VIEW [dbo].[Webs] AS SELECT [Id], [SiteId], [FullUrl], [ParentWebId], [Title], [Description], [WebTemplate], [Language], [ProvisionConfig] FROM [dbo].[AllWebs]
GO
INSERT INTO [dbo].[AllWebs] ([Id], [SiteId], [FullUrl], [ParentWebId], [Title], [Description], [WebTemplate], [Language], [ProvisionConfig]) VALUES
('22222222-0000-4000-8000-000000000001', '11111111-0000-4000-8000-000000000001', N'sites/hr', NULL, N'HR', N'Human resources', 1, 1033, 0),
('22222222-0000-4000-8000-000000000002', '11111111-0000-4000-8000-000000000001', N'sites/hr/team', '22222222-0000-4000-8000-000000000001', N'Team', N'', 1, 1033, 0)
GO
CREATE TABLE [dbo].[AllDocs] ([Id] uniqueidentifier NOT NULL, [SiteId] uniqueidentifier NOT NULL, [DirName] nvarchar(256) NOT NULL,
    [LeafName] nvarchar(128) NOT NULL, [WebId] uniqueidentifier NOT NULL, [ListId] uniqueidentifier NULL, [DoclibRowId] int NULL,
    [Type] tinyint NOT NULL, [Size] int NULL, [DocFlags] int NULL, [ItemChildCount] int NOT NULL, [FolderChildCount] int NOT NULL,
    [ParentId] uniqueidentifier NOT NULL, [HasStream] bit NOT NULL, [NextBSN] bigint NULL)
GO
INSERT INTO [dbo].[AllDocs] ([Id], [SiteId], [DirName], [LeafName], [WebId], [ListId], [DoclibRowId], [Type], [Size], [DocFlags], [ItemChildCount], [FolderChildCount], [ParentId], [HasStream], [NextBSN]) VALUES
('44444444-0000-4000-8000-000000000001', '11111111-0000-4000-8000-000000000001', N'sites/hr', N'Shared Documents', '22222222-0000-4000-8000-000000000001', '33333333-0000-4000-8000-000000000001', NULL, 1, NULL, 0, 1, 1, '44444444-0000-4000-8000-000000000000', 0, NULL),
('44444444-0000-4000-8000-000000000002', '11111111-0000-4000-8000-000000000001', N'sites/hr/Shared Documents', N'Reports', '22222222-0000-4000-8000-000000000001', '33333333-0000-4000-8000-000000000001', 1, 1, NULL, 0, 1, 0, '44444444-0000-4000-8000-000000000001', 0, NULL),
('44444444-0000-4000-8000-000000000003', '11111111-0000-4000-8000-000000000001', N'sites/hr/Shared Documents', N'Welcome.txt', '22222222-0000-4000-8000-000000000001', '33333333-0000-4000-8000-000000000001', 2, 0, 15, 8, 0, 0, '44444444-0000-4000-8000-000000000001', 1, 13),
('44444444-0000-4000-8000-000000000004', '11111111-0000-4000-8000-000000000001', N'sites/hr/Shared Documents/Reports', N'Q1.bin', '22222222-0000-4000-8000-000000000001', '33333333-0000-4000-8000-000000000001', 3, 0, 8, 8, 0, 0, '44444444-0000-4000-8000-000000000002', 1, 23),
('44444444-0000-4000-8000-000000000005', '11111111-0000-4000-8000-000000000001', N'sites/hr/Lists', N'Tasks', '22222222-0000-4000-8000-000000000001', '33333333-0000-4000-8000-000000000002', NULL, 1, NULL, 0, 2, 1, '44444444-0000-4000-8000-000000000000', 0, NULL),
('44444444-0000-4000-8000-000000000006', '11111111-0000-4000-8000-000000000001', N'sites/hr/Lists/Tasks', N'1_.000', '22222222-0000-4000-8000-000000000001', '33333333-0000-4000-8000-000000000002', 1, 0, NULL, 0, 0, 0, '44444444-0000-4000-8000-000000000005', 0, NULL),
('44444444-0000-4000-8000-000000000007', '11111111-0000-4000-8000-000000000001', N'sites/hr/Lists/Tasks', N'2_.000', '22222222-0000-4000-8000-000000000001', '33333333-0000-4000-8000-000000000002', 2, 0, NULL, 0, 0, 0, '44444444-0000-4000-8000-000000000005', 0, NULL),
('44444444-0000-4000-8000-000000000008', '11111111-0000-4000-8000-000000000001', N'sites/hr/Lists/Tasks', N'Attachments', '22222222-0000-4000-8000-000000000001', '33333333-0000-4000-8000-000000000002', NULL, 1, NULL, 0, 0, 1, '44444444-0000-4000-8000-000000000005', 0, NULL),
('44444444-0000-4000-8000-000000000009', '11111111-0000-4000-8000-000000000001', N'sites/hr/Lists/Tasks/Attachments', N'1', '22222222-0000-4000-8000-000000000001', '33333333-0000-4000-8000-000000000002', NULL, 1, NULL, 0, 1, 0, '44444444-0000-4000-8000-000000000008', 0, NULL),
('44444444-0000-4000-8000-00000000000a', '11111111-0000-4000-8000-000000000001', N'sites/hr/Lists/Tasks/Attachments/1', N'plan.txt', '22222222-0000-4000-8000-000000000001', '33333333-0000-4000-8000-000000000002', NULL, 0, 16, 8, 0, 0, '44444444-0000-4000-8000-000000000009', 1, 31)
GO
CREATE TABLE [dbo].[AllUserData] ([tp_ID] int NOT NULL, [tp_ListId] uniqueidentifier NOT NULL, [tp_SiteId] uniqueidentifier NOT NULL,
    [tp_DocId] uniqueidentifier NOT NULL, [tp_DirName] nvarchar(256) NOT NULL, [tp_LeafName] nvarchar(128) NOT NULL,
    [nvarchar1] nvarchar(255) NULL, [ntext2] nvarchar(max) NULL)
GO
INSERT INTO [dbo].[AllUserData] ([tp_ID], [tp_ListId], [tp_SiteId], [tp_DocId], [tp_DirName], [tp_LeafName], [nvarchar1], [ntext2]) VALUES
(1, '33333333-0000-4000-8000-000000000002', '11111111-0000-4000-8000-000000000001', '44444444-0000-4000-8000-000000000006', N'sites/hr/Lists/Tasks', N'1_.000', N'Prepare budget', N'<div>Ask <b>Finance</b> for figures</div>'),
(2, '33333333-0000-4000-8000-000000000002', '11111111-0000-4000-8000-000000000001', '44444444-0000-4000-8000-000000000007', N'sites/hr/Lists/Tasks', N'2_.000', N'Book room', NULL)
GO
