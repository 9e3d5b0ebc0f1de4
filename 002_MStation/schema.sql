-- MStation's SQLite schema: tables, views and the dictionary types that the code names.

create table tb_dictionary (
    id integer primary key autoincrement,
    parent_id integer not null default 0,
    name text,
    model text,
    code text,
    sort integer,
    remark text,
    deleted integer not null default 0
);

create view vw_dictionary as
select d.id, d.parent_id, d.name, d.model, d.code, d.sort, d.remark, d.deleted,
    coalesce(p.name || '/', '') || d.name as display_name,
    iif(pp.id is null, '', printf('%04d.', pp.sort)) || iif(p.id is null, '', printf('%04d.', p.sort)) || printf('%04d', d.sort) as full_sort,
    p.id as p_id, p.name as p_name, p.code as p_code, pp.id as pp_id
from tb_dictionary d
left join tb_dictionary p on p.id = d.parent_id
left join tb_dictionary pp on pp.id = p.parent_id;

create table tb_ethernet_device (
    id integer primary key autoincrement,
    name text,
    type_id integer,
    ip text,
    port integer,
    settings text,
    sort integer,
    remark text,
    deleted integer not null default 0
);

create view vw_ethernet_device as
select e.id, e.name, e.type_id, e.ip, e.port, e.settings, e.sort, e.remark, e.deleted,
    t.name as type_name, t.code as type_code,
    p.id as parent_type_id, p.name as parent_type_name, p.code as parent_type_code
from tb_ethernet_device e
left join tb_dictionary t on t.id = e.type_id
left join tb_dictionary p on p.id = t.parent_id;

create table tb_rs485_device (
    id integer primary key autoincrement,
    name text,
    address integer,
    type_id integer,
    ethernet_device_id integer,
    interval integer,
    sort integer,
    remark text,
    deleted integer not null default 0
);

create view vw_rs485_device as
select r.id, r.name, r.address, r.type_id, r.ethernet_device_id, r.interval, r.sort, r.remark, r.deleted,
    t.name as type_name, t.code as type_code, e.name as ethernet_device_name, e.ip, e.port
from tb_rs485_device r
left join tb_dictionary t on t.id = r.type_id
left join tb_ethernet_device e on e.id = r.ethernet_device_id;

create table tb_preset_point (
    id integer primary key autoincrement,
    camera_id integer,
    point_id integer,
    point_name text,
    data text default '',
    photo text default '',
    deleted integer not null default 0
);

create view vw_preset_point as
select p.*, e.name as camera_name
from tb_preset_point p
left join tb_ethernet_device e on e.id = p.camera_id;

create table tb_preset_route (
    id integer primary key autoincrement,
    name text,
    camera_id integer,
    points text,
    timeout integer,
    sort integer,
    deleted integer not null default 0
);

create view vw_preset_route as
select r.*, e.name as camera_name
from tb_preset_route r
left join tb_ethernet_device e on e.id = r.camera_id;

create table tb_cruise_task (
    id integer primary key autoincrement,
    name text,
    routes text,
    sort integer,
    remark text,
    deleted integer not null default 0
);

create table tb_cruise_history (
    id integer primary key autoincrement,
    guid text,
    task_id integer,
    begin text default (datetime()),
    end text,
    log text,
    video text,
    sort integer,
    deleted integer not null default 0
);

create view vw_cruise_history as
select h.*, t.name as task_name
from tb_cruise_history h
left join tb_cruise_task t on t.id = h.task_id;

create table tb_light (
    id integer primary key autoincrement,
    name text,
    group_name text,
    judgement text,
    sort integer,
    remark text,
    deleted integer not null default 0
);

create table tb_light_button (
    id integer primary key autoincrement,
    name text,
    group_name text,
    devices text,
    instruction text,
    sort integer,
    remark text,
    deleted integer not null default 0
);

create table tb_map_element (
    id integer primary key autoincrement,
    shape text,
    data text,
    device_id integer,
    sort integer,
    remark text,
    deleted integer not null default 0
);

create view vw_map_element as
select m.*, e.name as device_name, e.type_name as device_type_name, e.type_code as device_type_code,
    e.parent_type_name as device_parent_type_name, e.parent_type_code as device_parent_type_code
from tb_map_element m
left join vw_ethernet_device e on e.id = m.device_id;

insert into tb_dictionary(id, parent_id, name, code, sort) values
    (1, 0, '摄像机', 'Camera', 1),
    (2, 1, '云台摄像机', 'Cam_PTZ', 1),
    (3, 0, '继电器', 'ElectricRelay', 2),
    (4, 3, 'DAM四路继电器', 'JY_DAM0404D', 1),
    (5, 0, '升降机', 'Elevator', 3),
    (6, 0, '云台', 'Pan', 4),
    (7, 0, '传感器', 'Sensor', 5),
    (8, 7, '温湿度传感器', 'WS', 1),
    (9, 7, '二氧化碳传感器', 'CO2', 2),
    (10, 7, '一氧化碳传感器', 'CO', 3),
    (11, 7, '噪声传感器', 'ZS', 4),
    (12, 7, 'PM2.5/PM10传感器', 'PM', 5),
    (13, 7, '水浸传感器', 'SJ', 6),
    (14, 7, 'TVOC传感器', 'TVOC', 7),
    (15, 0, 'RS485转以太网', 'RS485_ETH', 6);
