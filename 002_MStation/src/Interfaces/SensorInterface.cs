/*
 * Runs one RS485 sensor adaptor for each non-deleted Ethernet device that has RS485 devices
 * attached, built from database rows. The constructor calls Reload, which stops and discards all
 * current adaptors and then builds and starts new ones. Calling Reload again therefore picks up
 * changed configuration. ReadAll collects each adaptor's latest received data, and Send forwards a
 * hex string to the adaptor with the matching device id.
 */
using MStation.Devices;
using MStation.Entities;
using MStation.Features;
using MShared.Common;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace MStation.Interfaces
{
    [API("/Sensor", API.HttpMethod.POST)]
    public class SensorInterface : BaseDataInterface, IReloadable
    {
        private readonly List<RS485JDRKSensorAdaptor> adaptors = new ();

        public SensorInterface(IConfigurationSection configure) : base(configure) 
        { 
            Reload();
        }

        [API(API.HttpMethod.NONE)]
        public bool Reload()
        {
            adaptors.ForEach(a => a.Stop());
            adaptors.Clear();

            string ethSql = $@"select ed.id, ed.ip, ed.port, ed.settings from vw_ethernet_device ed where ed.deleted=0 
    and ed.id in (select rd.ethernet_device_id from tb_rs485_device rd)";
            List<EthernetDevice> eds = dbc.Query<EthernetDevice>(ethSql);
            foreach (EthernetDevice ed in eds)
            {
                try
                {
                    // A device whose settings fail to parse, or parse to null so that
                    // setting!.Value throws, is logged and skipped; the remaining devices still
                    // get adaptors.
                    RS485JDRKSensorAdaptor.Setting? setting = JsonSerializer.Deserialize<RS485JDRKSensorAdaptor.Setting>(ed.settings ?? "{}");

                    string senSql = $"select id, address, type_code, interval from vw_rs485_device where ethernet_device_Id={ed.id} and deleted=0";
                    List<Sensor> sensors = dbc.Query<Sensor>(senSql);

                    RS485JDRKSensorAdaptor adaptor = new (
                        ed.id, ed.ip ?? "0.0.0.0", ed.port ?? -1, setting!.Value, sensors
                    );
                    adaptors.Add(adaptor);
                }
                catch (Exception e)
                {
                    Logger.Error(this, e);
                }
            }

            // Adaptors are started only after every device has been processed.
            adaptors.ForEach(a => a.Start());
            adaptors.ForEach(a => Logger.Info(this, $"adaptor[{a.ID}] {a.ThreadState}"));

            return true;
        }

        [API(API.HttpMethod.NONE)]
        public List<SensorReading> ReadAll()
        {
            List<SensorReading> lst = new ();
            // One entry per adaptor, in the order they were built.
            adaptors.ForEach(a => lst.Add(a.ReceivedData));
            return lst;
        }

        [API(API.HttpMethod.NONE)]
        [ApiTest("id=3&hex=060300020001247D")]
        public async Task<bool> Send(int id, string hex)
        {
            // Returns false without sending when no adaptor has this id.
            RS485JDRKSensorAdaptor? adpt = adaptors.Find(a => a.ID == id);
            bool b = adpt != null;
            if (b) b = await adpt!.Send(hex);
            return b;
        }
    }
}
