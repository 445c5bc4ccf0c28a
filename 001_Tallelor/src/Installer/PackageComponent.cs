/*
 * A protobuf contract for one package component: its type id, version, data size, CRC and
 * attributes. Data, offset and engine link are unserialized runtime fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Tallelor.Installer.InstallEngine;
using ProtoBuf;

namespace Tallelor.Installer
{
  [ProtoContract]
  public class PackageComponent
  {
    [ProtoMember(1)]
    internal string ComponentTypeId { get; set; }

    [ProtoMember(2)]
    public string Version { get; set; }

    [ProtoMember(3)]
    public long DataSize { get; set; }

    [ProtoMember(4)]
    public uint DataCrc { get; set; }


    public Guid ComponentType
    {
      // Guid.Parse throws if the stored id is null or malformed.
      get => Guid.Parse(ComponentTypeId);
      set => ComponentTypeId = value.ToString();
    }

    internal Stream Data { get; set; }
    internal long DataFileOffset { get; set; }
    internal InstallEngineBase InstallEngineBase { get; set; }

    [ProtoMember(5)]
    public Dictionary<string, string> Attributes { get; set; } = new ();
  }
}
