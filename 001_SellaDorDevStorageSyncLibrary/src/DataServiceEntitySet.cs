/*
 * Pairs an entity set's name with the CLR type of the entities it holds.
 */
using System;
using System.Data.Services.Client;
using Microsoft.SqlServer.Management.Smo;

namespace SellaDor.DevStorageSyncLibrary
{
    public class DataServiceEntitySet
    {

        public string Name { get; set; }

        public System.Type EntityType { get; set; }

    }
}
