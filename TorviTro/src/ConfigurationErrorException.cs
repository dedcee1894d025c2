/*
 * Reports that a Configuration does not suit a named action and keeps that Configuration for
 * inspection.
 */
using System;

namespace TorviTro
{
  class ConfigurationErrorException : Exception
  {
    public Configuration Configuration { get; private set; }

    public ConfigurationErrorException(string action, Configuration config) : base(
      $"Configuration is invalid for action {action}")
    {
      Configuration = config;
    }
  }
}
