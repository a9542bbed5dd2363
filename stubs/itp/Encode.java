// Stand-in for the NPDB ITP's Encode class, a program of the NPDB that is not on these machines.
// It stores the password it is given in the file itp-password of its working folder and exits 0;
// given an empty password it stores nothing and exits with its own error code, 3.
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Paths;

public class Encode {
    public static void main(String[] args) throws Exception {
        if (args.length == 0 || args[0].isEmpty()) {
            System.exit(3);
        }
        Files.write(Paths.get("itp-password"), args[0].getBytes(StandardCharsets.UTF_8));
    }
}
