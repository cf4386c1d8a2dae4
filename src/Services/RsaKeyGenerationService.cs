using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace RsaKeyGenerationStudio.Services;

public class RsaKeyGenerationService
{
    public IReadOnlyList<string> GenerateKeyFiles(int keySize, string outputDirectory, string keySecret)
    {
        Directory.CreateDirectory(outputDirectory);

        using var rsa = RSA.Create(keySize);
        var basePath = Path.Combine(outputDirectory, $"Rsa{keySize}_{DateTime.Now:yyyyMMdd_HHmmss_fff}");
        var privatePem = string.IsNullOrEmpty(keySecret)
            ? rsa.ExportPkcs8PrivateKeyPem()
            : rsa.ExportEncryptedPkcs8PrivateKeyPem(
                keySecret,
                new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000));

        (string Path, string Content)[] files =
        [
            ($"{basePath}.Private.pem", privatePem),
            ($"{basePath}.Public.pem", rsa.ExportSubjectPublicKeyInfoPem()),
            ($"{basePath}.Private.xml", rsa.ToXmlString(true)),
            ($"{basePath}.Public.xml", rsa.ToXmlString(false))
        ];

        foreach (var file in files)
        {
            File.WriteAllText(file.Path, file.Content);
        }

        return files.Select(file => file.Path).ToList();
    }
}
