-- SharePoint 2010 form of the test content database (after ContentDb.sql): list schema tp_Fields as ntext,
-- document and attachment content whole in AllDocStreams.
CREATE TABLE [dbo].[AllLists] ([tp_WebId] uniqueidentifier NOT NULL, [tp_ID] uniqueidentifier NOT NULL, [tp_Title] nvarchar(255) NOT NULL,
    [tp_Description] nvarchar(max) NULL, [tp_BaseType] int NOT NULL, [tp_ServerTemplate] int NOT NULL, [tp_RootFolder] uniqueidentifier NOT NULL,
    [tp_Fields] ntext NULL, [tp_Flags] bigint NOT NULL, [tp_DeleteTransactionId] varbinary(16) NOT NULL)
GO
INSERT INTO [dbo].[AllLists] ([tp_WebId], [tp_ID], [tp_Title], [tp_Description], [tp_BaseType], [tp_ServerTemplate], [tp_RootFolder], [tp_Fields], [tp_Flags], [tp_DeleteTransactionId]) VALUES
('22222222-0000-4000-8000-000000000001', '33333333-0000-4000-8000-000000000001', N'Shared Documents', N'', 1, 101, '44444444-0000-4000-8000-000000000001', N'14.0.0.4762.0.0<FieldRef Name="FileLeafRef"/>', 4096, 0x),
('22222222-0000-4000-8000-000000000001', '33333333-0000-4000-8000-000000000002', N'Tasks', N'', 0, 100, '44444444-0000-4000-8000-000000000005', N'14.0.0.4762.0.0<FieldRef Name="ContentTypeId"/><FieldRef Name="Title" ColName="nvarchar1"/><Field Type="Note" DisplayName="Notes" Name="Notes" ColName="ntext2"/>', 4096, 0x)
GO
CREATE TABLE [dbo].[AllDocStreams] ([Id] uniqueidentifier NOT NULL, [SiteId] uniqueidentifier NOT NULL, [InternalVersion] int NOT NULL,
    [Content] varbinary(max) NULL, [RbsId] varbinary(64) NULL, [Size] int NULL)
GO
INSERT INTO [dbo].[AllDocStreams] ([Id], [SiteId], [InternalVersion], [Content], [RbsId], [Size]) VALUES
('44444444-0000-4000-8000-000000000003', '11111111-0000-4000-8000-000000000001', 1, 0x57656C636F6D6520746F2048520D0A, NULL, 15),
('44444444-0000-4000-8000-000000000004', '11111111-0000-4000-8000-000000000001', 1, 0x00010203040506FF, NULL, 8),
('44444444-0000-4000-8000-00000000000a', '11111111-0000-4000-8000-000000000001', 1, 0x42756467657420706C616E2076310D0A, NULL, 16)
GO
