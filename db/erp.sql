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
    images image null,
    approve_status nvarchar(20) null,
    has_discount nvarchar(10) null,
    list_time nvarchar(50) null,
    delist_time nvarchar(50) null,
    pic_path nvarchar(500) null,
    property_alias nvarchar(2000) null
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

-- A product's item on a shop's Taobao: tb_guid is the item's iid; tbsj 1 on sale, 0 in stock.
create table TB_SHANGPIN (
    guid uniqueidentifier not null primary key,
    sp_guid uniqueidentifier not null,
    dp_guid uniqueidentifier not null,
    tb_guid nvarchar(50) null,
    tbsj int null
)
GO

-- Stock of a product in a warehouse (ck_guid) and bin (kw_guid), one row a colour (ys:ysz) and size
-- (cm:cmz); sl_2 is what is available, sl_5 what was last sent to Taobao.
create table spkcb (
    guid uniqueidentifier not null primary key,
    sp_guid uniqueidentifier not null,
    ck_guid uniqueidentifier null,
    kw_guid uniqueidentifier null,
    ys nvarchar(50) null,
    ysz nvarchar(50) null,
    cm nvarchar(50) null,
    cmz nvarchar(50) null,
    outer_id nvarchar(100) null,
    sl_2 int not null default 0,
    sl_5 int null
)
GO

-- A product's settings per shop: zdtbkc 1 sends its stock to Taobao.
create table tb_dpph (
    guid uniqueidentifier not null primary key,
    sp_guid uniqueidentifier not null,
    dp_guid uniqueidentifier not null,
    zdtbkc int not null default 0
)
GO

-- The log of listing (SJ) and delisting (XJ) on Taobao.
create table TB_SHANGPIN_SJ (
    guid uniqueidentifier not null primary key,
    DJ_ID nvarchar(50) null,
    TB_GUID nvarchar(50) null,
    Res nvarchar(500) null,
    SHR nvarchar(50) null,
    SXJ nvarchar(10) null,
    RQ datetime null
)
GO

-- What the upload sends for a product: the item, then its SKUs' properties, prices, quantities and
-- outer ids, each one comma-separated value ('' without SKUs). The stock counted is the shop's
-- warehouse and bin.
create procedure p_TB_SHANGPIN_GetInfo
    @DP_GUID nvarchar(50),
    @CK_GUID nvarchar(50),
    @KW_GUID nvarchar(50),
    @SP_GUID nvarchar(50)
as
begin
    set nocount on
    declare @props nvarchar(4000), @prices nvarchar(4000), @quantities nvarchar(4000), @outer_ids nvarchar(4000)
    declare @sku uniqueidentifier, @sep nvarchar(1)
    select @props = '', @prices = '', @quantities = '', @outer_ids = '', @sep = ''

    select s.images, isnull((select t.tb_guid from TB_SHANGPIN t where t.sp_guid = s.guid and t.dp_guid = @DP_GUID), '') as tb_guid,
        isnull(s.approve_status, 'onsale') as approve_status, s.cid,
        isnull((select sum(k.sl_2) from spkcb k where k.sp_guid = s.guid and k.ck_guid = @CK_GUID and k.kw_guid = @KW_GUID), 0) as KYKC,
        s.price, s.SPDM2, s.[desc], s.location_state, s.valid_thru, s.has_invoice, s.has_warranty, s.auto_repost, s.has_showcase,
        s.freight_payer, isnull(s.has_discount, 'false') as has_discount, s.type, s.stuff_status, s.location_city, s.props,
        s.post_fee, s.express_fee, s.ems_fee, s.list_time
    from SHANGPIN s where s.guid = @SP_GUID

    select @sku = min(guid) from spkcb where sp_guid = @SP_GUID and ck_guid = @CK_GUID and kw_guid = @KW_GUID and isnull(ys, '') <> ''
    while @sku is not null
    begin
        select @props = concat(@props, @sep, ys, ':', ysz, case when isnull(cmz, '') = '' then '' else concat(';', cm, ':', cmz) end),
            @quantities = concat(@quantities, @sep, case when sl_2 < 0 then 0 else sl_2 end),
            @outer_ids = concat(@outer_ids, @sep, isnull(outer_id, ''))
        from spkcb where guid = @sku
        select @prices = concat(@prices, @sep, price) from SHANGPIN where guid = @SP_GUID
        set @sep = ','
        select @sku = min(guid) from spkcb
        where sp_guid = @SP_GUID and ck_guid = @CK_GUID and kw_guid = @KW_GUID and isnull(ys, '') <> '' and guid > @sku
    end

    select @props
    select @prices
    select @quantities
    select @outer_ids
end
GO

-- Records the iid that Taobao gave the shop's item for a product.
create procedure p_TB_SHANGPIN_UPLOAD_SUC
    @DP_GUID nvarchar(50),
    @SP_GUID nvarchar(50),
    @tbguid nvarchar(50)
as
begin
    set nocount on
    if exists (select 1 from TB_SHANGPIN where sp_guid = @SP_GUID and dp_guid = @DP_GUID)
        update TB_SHANGPIN set tb_guid = @tbguid where sp_guid = @SP_GUID and dp_guid = @DP_GUID
    else
        insert into TB_SHANGPIN (guid, sp_guid, dp_guid, tb_guid) values (newid(), @SP_GUID, @DP_GUID, @tbguid)
end
GO

-- The quantity to list the shop's item iid with: the available stock of its product in the shop's
-- warehouse and bin.
create procedure p_TB_SHANGPIN_SL
    @dp_guid nvarchar(50),
    @TBGUID nvarchar(50)
as
begin
    set nocount on
    declare @ck nvarchar(50), @kw nvarchar(50)
    select @ck = CK_GUID, @kw = KW_GUID from TB_DianPu where guid = @dp_guid
    select isnull(sum(k.sl_2), 0) from spkcb k, TB_SHANGPIN t
    where t.dp_guid = @dp_guid and t.tb_guid = @TBGUID and k.sp_guid = t.sp_guid and k.ck_guid = @ck and k.kw_guid = @kw
end
GO

-- Logs the result of listing (SJ) or delisting (XJ) an item.
create procedure p_TB_SHANGPIN_SJ
    @DJ_ID nvarchar(50),
    @TB_GUID nvarchar(50),
    @Res nvarchar(500),
    @SHR nvarchar(50),
    @SXJ nvarchar(10)
as
begin
    set nocount on
    insert into TB_SHANGPIN_SJ (guid, DJ_ID, TB_GUID, Res, SHR, SXJ, RQ) values (newid(), @DJ_ID, @TB_GUID, @Res, @SHR, @SXJ, getdate())
end
GO

-- Stores a Taobao item of the shop as an ERP product (by its outer id, huohao) and links the two;
-- 1 once stored.
create procedure p_TB_SHANGPIN_DownLoad
    @sp_guid nvarchar(50),
    @huohao nvarchar(100),
    @title nvarchar(200),
    @type nvarchar(20),
    @cid nvarchar(50),
    @seller_cids nvarchar(500),
    @props nvarchar(2000),
    @desc nvarchar(4000),
    @pic_path nvarchar(500),
    @valid_thru nvarchar(20),
    @list_time nvarchar(50),
    @delist_time nvarchar(50),
    @stuff_status nvarchar(20),
    @location_state nvarchar(50),
    @location_city nvarchar(50),
    @price nvarchar(20),
    @post_fee nvarchar(20),
    @express_fee nvarchar(20),
    @ems_fee nvarchar(20),
    @has_discount nvarchar(10),
    @freight_payer nvarchar(20),
    @has_invoice nvarchar(10),
    @has_warranty nvarchar(10),
    @has_showcase nvarchar(10),
    @increment nvarchar(20),
    @auto_repost nvarchar(10),
    @approve_status nvarchar(20),
    @postage_id nvarchar(50),
    @product_id nvarchar(50),
    @property_alias nvarchar(2000),
    @dp_guid nvarchar(50),
    @tbsj int
as
begin
    set nocount on
    declare @guid uniqueidentifier
    select @guid = guid from SHANGPIN where SPDM = @huohao
    if @guid is null
    begin
        set @guid = newid()
        insert into SHANGPIN (guid, SPDM) values (@guid, @huohao)
    end
    update SHANGPIN set SPDM2 = @title, type = @type, cid = @cid, seller_cids = @seller_cids, props = @props, [desc] = @desc,
        pic_path = @pic_path, valid_thru = @valid_thru, list_time = @list_time, delist_time = @delist_time, stuff_status = @stuff_status,
        location_state = @location_state, location_city = @location_city, price = @price, post_fee = @post_fee, express_fee = @express_fee,
        ems_fee = @ems_fee, has_discount = @has_discount, freight_payer = @freight_payer, has_invoice = @has_invoice,
        has_warranty = @has_warranty, has_showcase = @has_showcase, auto_repost = @auto_repost, approve_status = @approve_status,
        property_alias = @property_alias
    where guid = @guid
    if exists (select 1 from TB_SHANGPIN where dp_guid = @dp_guid and tb_guid = @sp_guid)
        update TB_SHANGPIN set sp_guid = @guid, tbsj = @tbsj where dp_guid = @dp_guid and tb_guid = @sp_guid
    else
        insert into TB_SHANGPIN (guid, sp_guid, dp_guid, tb_guid, tbsj) values (newid(), @guid, @dp_guid, @sp_guid, @tbsj)
    select 1
end
GO

-- What pushing stock needs for the shop's product: its stock rows (only when the product has an item
-- on the shop), the item's iid, the available and the last sent quantity, and 0 when the product has
-- SKUs (colours), else 1.
create procedure p_TB_SKU_Str_AUTO_UPDATE_SPKC
    @DP_GUID nvarchar(50),
    @SP_GUID nvarchar(50)
as
begin
    set nocount on
    declare @ck nvarchar(50), @kw nvarchar(50), @total int, @sent int
    select @ck = CK_GUID, @kw = KW_GUID from TB_DianPu where guid = @DP_GUID
    select k.guid, s.price, k.ys, k.ysz, k.cm, k.cmz, k.sl_2
    from spkcb k inner join SHANGPIN s on s.guid = k.sp_guid
    where k.sp_guid = @SP_GUID and k.ck_guid = @ck and k.kw_guid = @kw
        and exists (select 1 from TB_SHANGPIN t where t.sp_guid = k.sp_guid and t.dp_guid = @DP_GUID and isnull(t.tb_guid, '') <> '')
    order by k.guid
    select tb_guid from TB_SHANGPIN where sp_guid = @SP_GUID and dp_guid = @DP_GUID
    select @total = isnull(sum(sl_2), 0), @sent = isnull(sum(sl_5), 0) from spkcb where sp_guid = @SP_GUID and ck_guid = @ck and kw_guid = @kw
    select @total, @sent
    select case when exists (select 1 from spkcb where sp_guid = @SP_GUID and ck_guid = @ck and kw_guid = @kw and isnull(ys, '') <> '') then 0 else 1 end
end
GO

-- The ERP's orders. LYDH is the Taobao trade id, HYMC the buyer, TBZT the trade's refund status as
-- last seen; SHENHE 1 once audited, ZF 1 once voided. The page fields come from the trade detail page.
create table dd (
    guid uniqueidentifier not null primary key,
    DP_GUID uniqueidentifier not null,
    LYDH nvarchar(50) not null,
    HYMC nvarchar(100) null,
    ZFBZH nvarchar(100) null,
    ZFJE decimal(18, 2) null,
    WLFY decimal(18, 2) null,
    YUMI nvarchar(200) null,
    bz nvarchar(1000) null,
    TCMC nvarchar(200) null,
    YMLY nvarchar(1000) null,
    YMNR nvarchar(4000) null,
    MJLY nvarchar(1000) null,
    XDRQ datetime null,
    FKRQ datetime null,
    HDFK int not null default 0,
    FWF decimal(18, 2) null,
    WZMC nvarchar(200) null,
    TBZT nvarchar(50) null,
    SHENHE int not null default 0,
    ZF int not null default 0,
    WarningText nvarchar(1000) not null default ''
)
GO

-- The lines of an order that wait for shipment.
create table dd_mx (
    guid uniqueidentifier not null primary key,
    dd_guid uniqueidentifier not null,
    iid nvarchar(50) null,
    sku_id nvarchar(50) null,
    sku_properties nvarchar(500) null,
    title nvarchar(200) null,
    num int null,
    price decimal(18, 2) null,
    adjust_fee decimal(18, 2) null,
    total_fee decimal(18, 2) null
)
GO

create view VW_DDList as
select guid, DP_GUID, LYDH, HYMC, SHENHE, ZF, WarningText from dd
GO

create view V_DD as
select guid, DP_GUID, LYDH, HYMC, SHENHE, ZF, WarningText from dd
GO

-- Whether a trade is to be imported: -1 when it is already there with this refund status, -2 when it
-- is there and its refund status changed (the new one is kept), 0 when it is new.
create procedure p_TB_DD_GETSTATUS
    @lydh nvarchar(50),
    @tbstatus nvarchar(50)
as
begin
    set nocount on
    declare @old nvarchar(50)
    if not exists (select 1 from dd where LYDH = @lydh)
    begin
        select 0
        return
    end
    select @old = isnull(TBZT, '') from dd where LYDH = @lydh
    if @old = isnull(@tbstatus, '')
    begin
        select -1
        return
    end
    update dd set TBZT = @tbstatus where LYDH = @lydh
    select -2
end
GO

-- Stores a trade as an order of the shop with its lines "iid#properties#num#price#adjust_fee#total_fee$";
-- '' once stored, else why not.
create procedure p_TB_DD_ADD
    @mjzh nvarchar(100),
    @lydh nvarchar(50),
    @zfbjyh nvarchar(100),
    @paymoney nvarchar(20),
    @yc_wlfy nvarchar(20),
    @yumi nvarchar(200),
    @ypsssz nvarchar(4000),
    @bz nvarchar(1000),
    @dp_guid nvarchar(50),
    @yumi1 nvarchar(200),
    @hefee1 nvarchar(1000),
    @mjbz nvarchar(4000),
    @yhxydd nvarchar(1000),
    @status_taobao nvarchar(50),
    @paydate nvarchar(50),
    @iSign int,
    @hefee nvarchar(20),
    @wzmc nvarchar(200)
as
begin
    set nocount on
    declare @dd uniqueidentifier, @line nvarchar(4000), @i int
    declare @iid nvarchar(50), @props nvarchar(500), @num nvarchar(20), @price nvarchar(20), @adjust nvarchar(20)
    if exists (select 1 from dd where LYDH = @lydh)
    begin
        select concat(N'订单已存在:', @lydh)
        return
    end
    set @dd = newid()
    insert into dd (guid, DP_GUID, LYDH, HYMC, ZFBZH, ZFJE, WLFY, YUMI, bz, TCMC, YMLY, YMNR, MJLY, XDRQ, FKRQ, HDFK, FWF, WZMC)
    values (@dd, @dp_guid, @lydh, @mjzh, @zfbjyh, @paymoney, @yc_wlfy, @yumi, @bz, @yumi1, @hefee1, @mjbz, @yhxydd, @status_taobao, @paydate, @iSign, @hefee, @wzmc)
    while charindex('$', @ypsssz) > 0
    begin
        set @i = charindex('$', @ypsssz)
        set @line = substring(@ypsssz, 1, @i - 1)
        set @ypsssz = substring(@ypsssz, @i + 1, 4000)
        set @i = charindex('#', @line)
        set @iid = substring(@line, 1, @i - 1)
        set @line = substring(@line, @i + 1, 4000)
        set @i = charindex('#', @line)
        set @props = substring(@line, 1, @i - 1)
        set @line = substring(@line, @i + 1, 4000)
        set @i = charindex('#', @line)
        set @num = substring(@line, 1, @i - 1)
        set @line = substring(@line, @i + 1, 4000)
        set @i = charindex('#', @line)
        set @price = substring(@line, 1, @i - 1)
        set @line = substring(@line, @i + 1, 4000)
        set @i = charindex('#', @line)
        set @adjust = substring(@line, 1, @i - 1)
        set @line = substring(@line, @i + 1, 4000)
        insert into dd_mx (guid, dd_guid, iid, sku_properties, num, price, adjust_fee, total_fee)
        values (newid(), @dd, @iid, @props, @num, @price, @adjust, @line)
    end
    select ''
end
GO

-- The same for version 2.0, with lines "iid#sku_id#num#price#adjust_fee#total_fee#title#sku_properties$".
create procedure p_TB_DD_ADD_20
    @tbnick nvarchar(100),
    @tbnum nvarchar(50),
    @alipay nvarchar(100),
    @zfje nvarchar(20),
    @wlfy nvarchar(20),
    @yumi nvarchar(200),
    @orders nvarchar(4000),
    @memo3 nvarchar(1000),
    @dp_guid nvarchar(50),
    @item_meal_name_page nvarchar(200),
    @tbmsg nvarchar(1000),
    @memo1 nvarchar(4000),
    @memo_buyer nvarchar(1000),
    @created nvarchar(50),
    @payment_date nvarchar(50),
    @pay_type int,
    @cod nvarchar(20),
    @item_meal_name nvarchar(200)
as
begin
    set nocount on
    declare @dd uniqueidentifier, @line nvarchar(4000), @i int
    declare @iid nvarchar(50), @sku_id nvarchar(50), @num nvarchar(20), @price nvarchar(20), @adjust nvarchar(20), @total nvarchar(20), @title nvarchar(200)
    if exists (select 1 from dd where LYDH = @tbnum)
    begin
        select concat(N'订单已存在:', @tbnum)
        return
    end
    set @dd = newid()
    insert into dd (guid, DP_GUID, LYDH, HYMC, ZFBZH, ZFJE, WLFY, YUMI, bz, TCMC, YMLY, YMNR, MJLY, XDRQ, FKRQ, HDFK, FWF, WZMC)
    values (@dd, @dp_guid, @tbnum, @tbnick, @alipay, @zfje, @wlfy, @yumi, @memo3, @item_meal_name_page, @tbmsg, @memo1, @memo_buyer, @created, @payment_date, @pay_type, @cod, @item_meal_name)
    while charindex('$', @orders) > 0
    begin
        set @i = charindex('$', @orders)
        set @line = substring(@orders, 1, @i - 1)
        set @orders = substring(@orders, @i + 1, 4000)
        set @i = charindex('#', @line)
        set @iid = substring(@line, 1, @i - 1)
        set @line = substring(@line, @i + 1, 4000)
        set @i = charindex('#', @line)
        set @sku_id = substring(@line, 1, @i - 1)
        set @line = substring(@line, @i + 1, 4000)
        set @i = charindex('#', @line)
        set @num = substring(@line, 1, @i - 1)
        set @line = substring(@line, @i + 1, 4000)
        set @i = charindex('#', @line)
        set @price = substring(@line, 1, @i - 1)
        set @line = substring(@line, @i + 1, 4000)
        set @i = charindex('#', @line)
        set @adjust = substring(@line, 1, @i - 1)
        set @line = substring(@line, @i + 1, 4000)
        set @i = charindex('#', @line)
        set @total = substring(@line, 1, @i - 1)
        set @line = substring(@line, @i + 1, 4000)
        set @i = charindex('#', @line)
        set @title = substring(@line, 1, @i - 1)
        set @line = substring(@line, @i + 1, 4000)
        insert into dd_mx (guid, dd_guid, iid, sku_id, sku_properties, title, num, price, adjust_fee, total_fee)
        values (newid(), @dd, @iid, @sku_id, @line, @title, @num, @price, @adjust, @total)
    end
    select ''
end
GO
