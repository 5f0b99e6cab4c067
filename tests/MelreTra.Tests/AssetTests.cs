using MelreTra.DependencyInjection;
using MelreTra.Serialization;

namespace MelreTra.Tests;

public sealed class Spinner : Component
{
    public Fix64 speed;
    public GameObject? target;
    public GameConfig? config;
    public List<string> tags = [];
}

public sealed class GameConfig : BAsset
{
    public int lives = 3;
    public string title = string.Empty;
}

public sealed class AssetTests : IDisposable
{
    private readonly string _project = Path.Combine(Path.GetTempPath(), $"melretra-project-{Guid.NewGuid():N}");

    public AssetTests()
    {
        YamlSerialization.Initialize();
        Directory.CreateDirectory(Path.Combine(_project, "Assets"));
        Application.dataPath = _project;
        SourceAssetReferenceLoader.Clear();
    }

    public void Dispose()
    {
        Application.dataPath = string.Empty;
        SourceAssetReferenceLoader.Clear();
    }

    private string Write(string reference, string text)
    {
        var path = Path.Combine(_project, reference);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private const string SceneYaml = """
        format: MelreTra.Scene
        version: 2
        id: 6a1f1f1e-0000-4000-8000-000000000001
        name: Main
        gameObjects:
        - id: 6a1f1f1e-0000-4000-8000-000000000010
          name: Player
          transform:
            id: 6a1f1f1e-0000-4000-8000-000000000011
            localPosition: {x: 1, y: 2}
          components:
          - id: 6a1f1f1e-0000-4000-8000-000000000012
            type: MelreTra.Tests.Spinner, MelreTra.Tests
            graph:
              members:
              - name: speed
                value: {kind: Scalar, value: '4.5'}
              - name: target
                value: {kind: BObject, value: 'scene:6a1f1f1e-0000-4000-8000-000000000020'}
        - id: 6a1f1f1e-0000-4000-8000-000000000020
          name: Child
          active: false
          parent: 6a1f1f1e-0000-4000-8000-000000000010
          transform:
            id: 6a1f1f1e-0000-4000-8000-000000000021
        """;

    [Fact]
    public void A_scene_document_restores_into_objects_and_captures_back()
    {
        Write("Assets/Main.scene.yaml", SceneYaml);
        var scene = SceneAssetLoading.LoadSource("Assets/Main.scene.yaml");
        Assert.Equal("Main", scene.name);
        Assert.Equal("Assets/Main.scene.yaml", scene.path);
        var player = Assert.Single(scene.GetRootGameObjects());
        var spinner = Assert.IsType<Spinner>(player.components[1]);
        Assert.Equal(Fix64.Parse("4.5"), spinner.speed);
        var child = Assert.Single(player.transform.children).gameObject;
        Assert.Same(child, spinner.target);
        Assert.False(child.activeSelf);
        Assert.Equal(new Vector2(1, 2), player.transform.localPosition);

        spinner.tags.Add("boss");
        var reloaded = SceneAssetDocuments.Parse(SceneAssetDocuments.Serialize(scene));
        var copy = Assert.IsType<Spinner>(reloaded.GetRootGameObjects()[0].components[1]);
        Assert.Equal(["boss"], copy.tags);
        Assert.Equal("Child", copy.target!.name);
        Assert.False(copy.target.activeSelf);
        Assert.Equal(scene.Id, reloaded.Id);
    }

    [Fact]
    public void A_scene_with_an_unknown_component_type_or_tag_is_refused()
    {
        Assert.Throws<InvalidDataException>(() => SceneAssetDocuments.Parse(SceneYaml.Replace("MelreTra.Tests.Spinner", "Missing.Type")));
        Assert.Throws<InvalidDataException>(() => SceneAssetDocuments.Parse(SceneYaml.Replace("name: Child", "name: Child\n  tag: Nowhere")));
    }

    private static IPrefabDocumentCodec Prefabs => RuntimeServiceContributions.GetDefault<IPrefabDocumentCodec>()!;

    private static GameObject Hierarchy(string rootName, string childName, Fix64 speed)
    {
        var root = new GameObject(rootName);
        new GameObject(childName).transform.SetParent(root.transform);
        root.AddComponent<Spinner>().speed = speed;
        return root;
    }

    [Fact]
    public void A_variant_keeps_its_overrides_and_takes_new_base_content()
    {
        Prefabs.Save(Hierarchy("Ship", "Wing", 3), "Assets/Ship.prefab.yaml", Guid.NewGuid());
        var scene = new Scene();
        var instance = BAsset.Load<PrefabAsset>("Assets/Ship.prefab.yaml")!.Instantiate(scene);
        instance.GetComponent<Spinner>()!.speed = 5;
        PrefabAssetSerialization.SaveVariant(instance, BAsset.Load<PrefabAsset>("Assets/Ship.prefab.yaml")!, "Assets/FastShip.prefab.yaml");

        var ship = BAsset.Load<PrefabAsset>("Assets/Ship.prefab.yaml")!;
        var edited = ship.Instantiate(scene);
        new GameObject("Cannon").transform.SetParent(edited.transform);
        Prefabs.Save(edited, "Assets/Ship.prefab.yaml", ship.assetId);

        var variant = BAsset.Load<PrefabAsset>("Assets/FastShip.prefab.yaml")!;
        Assert.True(variant.isVariant);
        var placed = variant.Instantiate(new Scene());
        Assert.Equal(Fix64.FromRaw(5L << 32), placed.GetComponent<Spinner>()!.speed);
        Assert.Equal(["Cannon", "Wing"], placed.transform.children.Select(static child => child.gameObject.name).Order());
    }

    [Fact]
    public void A_nested_prefab_is_merged_and_a_cycle_is_refused()
    {
        Prefabs.Save(Hierarchy("Wheel", "Hub", 1), "Assets/Wheel.prefab.yaml", Guid.NewGuid());
        var car = new GameObject("Car");
        BAsset.Load<PrefabAsset>("Assets/Wheel.prefab.yaml")!.Instantiate(new Scene(), car.transform);
        Prefabs.Save(car, "Assets/Car.prefab.yaml", Guid.NewGuid());

        var carAsset = BAsset.Load<PrefabAsset>("Assets/Car.prefab.yaml")!;
        Assert.Equal(3, carAsset.objectCount);

        var wheel = Hierarchy("Wheel", "Hub", 1);
        BAsset.Load<PrefabAsset>("Assets/Car.prefab.yaml")!.Instantiate(new Scene(), wheel.transform);
        Prefabs.Save(wheel, "Assets/Wheel.prefab.yaml", BAsset.Load<PrefabAsset>("Assets/Wheel.prefab.yaml")!.assetId);
        BAsset.Invalidate("Assets/Wheel.prefab.yaml");
        var exception = Assert.Throws<InvalidDataException>(() => BAsset.Load<PrefabAsset>("Assets/Car.prefab.yaml")!.objectCount);
        Assert.Contains("Cyclic", exception.Message);
    }

    [Fact]
    public void Managed_assets_load_by_path_and_by_guid()
    {
        var id = Guid.NewGuid();
        Write("Assets/Config.asset.yaml", ManagedAssetSerialization.Serialize(new GameConfig { lives = 7, title = "Hard", name = "Config" }));
        Write("Assets/Config.asset.yaml.meta", $"guid: {id}\n");
        var config = BAsset.Load<GameConfig>("Assets/Config.asset.yaml")!;
        Assert.Equal((7, "Hard", "Config"), (config.lives, config.title, config.name));
        Assert.Equal(id.ToString(), config.guid);
        Assert.Same(config, BAsset.LoadByGuid<GameConfig>(id.ToString()));
        Assert.Null(BAsset.LoadByGuid<GameConfig>(Guid.NewGuid().ToString()));
        Assert.Null(BAsset.Load<GameConfig>("Assets/Missing.asset.yaml"));

        var holder = Hierarchy("Holder", "Child", 1);
        holder.GetComponent<Spinner>()!.config = config;
        Prefabs.Save(holder, "Assets/Holder.prefab.yaml", Guid.NewGuid());
        Assert.Contains($"guid:{id}", File.ReadAllText(Path.Combine(_project, "Assets/Holder.prefab.yaml")));
        Assert.Same(config, BAsset.Load<PrefabAsset>("Assets/Holder.prefab.yaml")!.Instantiate(new Scene()).GetComponent<Spinner>()!.config);
    }

    [Fact]
    public void Resources_load_from_resource_folders_and_through_handles()
    {
        Write("Assets/Resources/Texts/hello.txt", "\uFEFFHello");
        var folder = new ResourceFolder("Resources");
        Assert.Equal("Hello", folder.Load<TextAsset>("Texts/hello")!.text);
        Assert.Equal("Assets/Resources/Texts/hello.txt", folder.FindPath("Texts/hello"));
        Assert.Null(folder.Load<TextAsset>("Texts/missing"));
        Assert.Throws<ArgumentException>(() => new ResourceFolder("../Secrets"));

        var batch = ResourceLoader.LoadBatchAsync<TextAsset>(["Texts/hello"]);
        for (int frame = 0; frame < 10 && !batch.isDone; frame++) BTaskScheduler.Main.Tick(TimeSpan.FromMilliseconds(16));
        Assert.Equal(AsyncOperationStatus.Succeeded, batch.status);
        Assert.Equal("Hello", batch.GetAsset(0).text);
        batch.Dispose();
    }
}
