-- The ERP's database as the Taobao module uses it (T-SQL for SQL Server; the SQL Server stand-in in
-- stubs/ runs it too). GO separates the batches. A fresh database is made by running this file.

create table TB_DianPu (
    guid uniqueidentifier not null primary key,
    nick nvarchar(100) not null,
    ZhangHao nvarchar(100) null,
    PWD nvarchar(200) null,
    sid nvarchar(50) null,
    cid nvarchar(50) null,
    title nvarchar(200) null,
    [desc] nvarchar(4000) null,
    bulletin nvarchar(4000) null,
    pic_path nvarchar(500) null,
    [create] nvarchar(50) null,
    modified nvarchar(50) null,
    YWRQ datetime null,
    YWRQ_END datetime null,
    CK_GUID uniqueidentifier null,
    KW_GUID uniqueidentifier null
)
GO

create table SysParams (
    guid uniqueidentifier not null primary key,
    CS11 nvarchar(200) null,
    CS12 nvarchar(200) null,
    CS13 nvarchar(200) null,
    CS14 nvarchar(200) null,
    CS15 nvarchar(200) null,
    CS16 nvarchar(200) null
)
GO

-- The markers that cut the package name (CS11/CS12, from the text), the buyer message (CS13/CS14)
-- and the freight (CS15/CS16, from the markup) out of the trade detail page.
insert into SysParams (guid, CS11, CS12, CS13, CS14, CS15, CS16)
values ('6E7611EE-D096-4F88-A9DA-D7115E52F136', N'套餐：', N'；', N'<dd class="buyer-msg">', N'</dd>', N'<em class="post-fee">', N'</em>')
GO

-- The ERP's products.
create table SHANGPIN (
    guid uniqueidentifier not null primary key,
    SPDM nvarchar(100) not null,
    SPDM2 nvarchar(200) null,
    cid nvarchar(50) null,
    seller_cids nvarchar(500) null,
    stuff_status nvarchar(20) null,
    location_state nvarchar(50) null,
    location_city nvarchar(50) null,
    type nvarchar(20) null,
    price decimal(18, 2) null,
    num int null,
    valid_thru int null,
    freight_payer nvarchar(20) null,
    post_fee decimal(18, 2) null,
    express_fee decimal(18, 2) null,
    ems_fee decimal(18, 2) null,
    has_invoice nvarchar(10) null,
    has_warranty nvarchar(10) null,
    auto_repost nvarchar(10) null,
    has_showcase nvarchar(10) null,
    [desc] nvarchar(4000) null,
    props nvarchar(2000) null,
    sale_props nvarchar(2000) null,
    images image null
)
GO

-- One product of a Taobao CSV/XLS export. A code (SPDM) that is already there is left as it is:
-- 0, else 1 once the product is stored.
create procedure p_TB_SHANGPIN_CSVIN
    @spdm nvarchar(100),
    @spdm2 nvarchar(200),
    @lm nvarchar(50),
    @seller_cids nvarchar(500),
    @stuff_status nvarchar(20),
    @location_state nvarchar(50),
    @location_city nvarchar(50),
    @type nvarchar(20),
    @price nvarchar(20),
    @num nvarchar(20),
    @valid_thru nvarchar(20),
    @freight_payer nvarchar(20),
    @post_fee nvarchar(20),
    @express_fee nvarchar(20),
    @ems_fee nvarchar(20),
    @has_invoice nvarchar(10),
    @has_warranty nvarchar(10),
    @auto_repost nvarchar(10),
    @has_showcase nvarchar(10),
    @desc nvarchar(4000),
    @sx nvarchar(2000),
    @xssx nvarchar(2000),
    @images image = null
as
begin
    set nocount on
    if exists (select 1 from SHANGPIN where SPDM = @spdm)
    begin
        select 0
        return
    end
    insert into SHANGPIN (guid, SPDM, SPDM2, cid, seller_cids, stuff_status, location_state, location_city, type, price, num, valid_thru,
        freight_payer, post_fee, express_fee, ems_fee, has_invoice, has_warranty, auto_repost, has_showcase, [desc], props, sale_props, images)
    values (newid(), @spdm, @spdm2, @lm, @seller_cids, @stuff_status, @location_state, @location_city, @type, @price, @num, @valid_thru,
        @freight_payer, @post_fee, @express_fee, @ems_fee, @has_invoice, @has_warranty, @auto_repost, @has_showcase, @desc, @sx, @xssx, @images)
    select 1
end
GO

-- The shop's own categories, as taobao.sellercats.list.get gives them.
create table TB_DPSPFL (
    guid uniqueidentifier not null primary key,
    dp_guid uniqueidentifier not null,
    cid nvarchar(50) not null,
    parent_cid nvarchar(50) null,
    [name] nvarchar(200) null,
    pic_url nvarchar(500) null,
    sort_order nvarchar(20) null
)
GO

-- Taobao's category tree; FLB is the guid of the parent category.
create table LEIBIE (
    guid uniqueidentifier not null primary key,
    cid nvarchar(50) not null,
    FLB uniqueidentifier null,
    [name] nvarchar(200) null,
    parent_cid nvarchar(50) null,
    is_parent nvarchar(10) null,
    status nvarchar(20) null,
    sort_order nvarchar(20) null
)
GO

-- The properties of a category.
create table lbsx (
    guid uniqueidentifier not null primary key,
    lb_guid uniqueidentifier null,
    pid nvarchar(50) not null,
    [name] nvarchar(200) null,
    is_key_prop nvarchar(10) null,
    is_sale_prop nvarchar(10) null,
    is_color_prop nvarchar(10) null,
    is_enum_prop nvarchar(10) null,
    is_input_prop nvarchar(10) null,
    must nvarchar(10) null,
    multi nvarchar(10) null,
    status nvarchar(20) null,
    sort_order nvarchar(20) null
)
GO

-- The values of a category property.
create table lbsxsxz (
    guid uniqueidentifier not null primary key,
    lbsx_guid uniqueidentifier null,
    vid nvarchar(50) not null,
    [name] nvarchar(200) null,
    status nvarchar(20) null,
    sort_order nvarchar(20) null
)
GO
